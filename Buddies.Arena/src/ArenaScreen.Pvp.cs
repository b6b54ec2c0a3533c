/*
 * Runs the arena screen's server-backed bouts: settling a finished battle through the referee, and
 * matchmaking against other operators. SettleRefereed sends the battle script and turns the
 * referee's answer (or a pending or disputed state) into _result and _refNote, then records the
 * battle and calls AfterSettle. Matchmaking is a state machine on _mp: MpFind joins a queue,
 * MpTick polls by elapsed time, and OnMatched moves to Gate for live rooms or Spec for refereed
 * ones. StartSpec and SpecEnd replay and record a settled room. _mpBusy keeps one poll request out
 * at a time, and most awaiting methods recheck the screen and _mp before acting.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Buddies.Arena.Kit;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Data;
using Buddies.Net;
using Buddies.Scan;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.Arena
{
    public sealed partial class ArenaScreen : MonoBehaviour
    {
        /// <summary>Settles the open battle again later, with the same id.</summary>
        async void ResolveLater()
        {
            // The false argument goes straight to ResolveOpenBattle; as an async void method, its
            // caller carries on without waiting for the settlement.
            await ResolveOpenBattle(false);
        }

        /// <summary>True when the server refused because it has no such battle.</summary>
        static bool NoSuchBattle(NexusException ex)
        {
            // Both the kind and the message text must match, so a Refused error with any other
            // wording is not treated as a missing battle; the text search ignores case, so "No
            // Such Battle" also matches.
            return ex.Kind == NexusFail.Refused
                   && ex.Message.IndexOf("no such battle", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // -------- settlement referee ----

        /// <summary>Sends the battle's script to the referee and records the
        /// answer. A verdict that differs from the phone's stands; an unreachable
        /// referee leaves the settlement pending and queued for the next sync.</summary>
        async void SettleRefereed(string result, string leadSeed, Entity rivalE)
        {
            // _settling stays true for the whole round trip and is cleared only once one of the
            // branches below has chosen a paid value.
            _settling = true;
            // A null script becomes empty, so the length check and the queue calls below always
            // get a string.
            string script = _result.Script ?? "";
            // These per-card outcomes come from the phone's own result and are replaced only when
            // the referee rules differently and sends cards of its own.
            List<KeyValuePair<string, string>> cards = _plan.PerCard(result);
            List<ServerCard> recs = null;
            _refNote = null;
            _result.RivalDoctrine = _rivalDoct ?? "";
            ServerPaid paid;
            try
            {
                // Every path through this try and its catches assigns paid, which the record call
                // after them needs.
                RefereeAnswer answer = await Nexus.RefereeSettle(_battleId, script);
                if (answer.Ok)
                {
                    paid = new ServerPaid { Paid = answer.Payout, Balance = answer.Bits, Already = answer.Already };
                    recs = Nexus.Cards(answer);
                    // An empty referee result is not treated as a contrary ruling. For example,
                    // phone "won" and referee "lost" overrides the result, while a referee result
                    // of "" keeps "won".
                    if (answer.Result != result && answer.Result.Length > 0)
                    {
                        Debug.LogError("[ARENA] THE REFEREE RULED " + answer.Result + " for battle " + _battleId
                            + " -- this phone played " + result + " (" + _plan.Detail() + ", " + _result.Turns
                            + " turns; the verdict: "
                            + (answer.Verdict != null
                                ? answer.Verdict.Detail + ", " + answer.Verdict.Turns + " turns, by " + answer.Verdict.By
                                : "?")
                            + ") -- the verdict stands (BD-110)");
                        // result is overwritten so that AfterSettle below gets the ruled outcome,
                        // not the played one.
                        result = answer.Result;
                        _result.Result = answer.Result;
                        _result.Refereed = "ruled";
                        // The phone's per-card list is kept when the verdict carries no cards.
                        if (answer.Verdict != null && answer.Verdict.Cards.Count > 0)
                        {
                            cards = answer.Verdict.Cards;
                        }
                        _refNote = "THE REFEREE RULED " + answer.Result.ToUpperInvariant();
                    }
                    else
                    {
                        _result.Refereed = "ok";
                        _refNote = "REFEREED";
                    }
                }
                else if (answer.Pending)
                {
                    // The script is queued so the next sync sends it again; paid is marked pending
                    // with no payout, and the balance comes from the local store.
                    Nexus.QueueReferee(_battleId, script);
                    paid = new ServerPaid { Paid = 0, Balance = _store.Bits, Pending = true };
                    _result.Refereed = "pending";
                    _refNote = "THE REFEREE IS AWAY - SETTLED AT THE NEXT SYNC";
                    Banner("THE REFEREE COULD NOT BE REACHED - the settlement is sent again at the next sync");
                }
                else
                {
                    Debug.LogError("[ARENA] THE REFEREE COULD NOT CONFIRM battle " + _battleId + " at decision "
                        + answer.At + ": " + answer.Why + " -- DISPUTED (the ante stays held)");
                    // An answer that is neither ok nor pending is not queued. The record is marked
                    // disputed and paid stays pending with no payout.
                    paid = new ServerPaid { Paid = 0, Balance = _store.Bits, Pending = true };
                    _result.Refereed = "disputed";
                    _refNote = "DISPUTED - THE WAGER IS HELD";
                    Banner("THE REFEREE COULD NOT CONFIRM THIS BATTLE - the wager stays held (report it)");
                }
            }
            catch (NexusException ex)
            {
                Debug.LogWarning("[ARENA] the settlement did not reach the server (" + ex.Kind + ": " + ex.Message
                    + ") -- recorded as pending, queued for retry");
                // A Nexus failure queues the script for retry, unlike the ArgumentException case
                // below, which is recorded but not queued.
                Nexus.QueueReferee(_battleId, script);
                paid = new ServerPaid { Paid = 0, Balance = _store.Bits, Pending = true };
                _result.Refereed = "pending";
                _refNote = "PENDING - SENT AGAIN AT THE NEXT SYNC";
                Banner("THE SETTLEMENT IS PENDING - it is sent again at the next sync (SYS > ACCOUNT > SYNC)");
            }
            catch (ArgumentException ex)
            {
                Debug.LogError("[ARENA] battle " + _battleId + ": its script cannot be sent to the referee ("
                    + ex.Message + ", " + script.Length + " characters) -- not queued; recorded DISPUTED (report it)");
                paid = new ServerPaid { Paid = 0, Balance = _store.Bits, Pending = true };
                _result.Refereed = "disputed";
                // The note picks its reason from the script length alone: above 24000 characters
                // it blames the length, otherwise the content.
                _refNote = script.Length > 24000
                    ? "NOT SENT - THE RECORD WAS TOO LONG (REPORT IT)"
                    : "NOT SENT - THE RECORD WAS UNREADABLE (REPORT IT)";
                Banner("THIS BATTLE'S RECORD COULD NOT BE SENT TO THE REFEREE - REPORT IT");
            }
            catch (Exception ex)
            {
                Debug.LogError("[ARENA] the settlement of battle " + _battleId + " failed: " + ex.GetType().Name
                    + " " + ex.Message + " -- recorded as pending, queued for retry");
                // Queueing can throw here too, so it has its own catch and the record below still
                // runs.
                try
                {
                    Nexus.QueueReferee(_battleId, script);
                }
                catch (Exception qex)
                {
                    Debug.LogError("[ARENA] battle " + _battleId + " could not be queued: " + qex.Message);
                }
                paid = new ServerPaid { Paid = 0, Balance = _store.Bits, Pending = true };
                _result.Refereed = "pending";
                _refNote = "PENDING - SENT AGAIN AT THE NEXT SYNC";
                Banner("THE SETTLEMENT IS PENDING - it is sent again at the next sync (SYS > ACCOUNT > SYNC)");
            }
            _settling = false;
            // Unity's overloaded equality makes a destroyed component compare equal to null. A
            // screen closed during the await stops here, before the store and the result notes are
            // touched.
            if (this == null) return;
            // The open battle is cleared before recording, so a record call that throws below
            // still leaves it cleared.
            _store.ClearOpenBattle(_battleId);
            try
            {
                // If the record fails, the shown balance falls back to the store's own bits.
                _balance = _store.RecordBattle(_result, _log, cards, paid, recs);
            }
            catch (Exception ex)
            {
                Fail("THE RECORD FAILED", ex);
                _balance = _store.Bits;
            }
            AfterSettle(result, leadSeed, rivalE);
            // The referee note is inserted at index 0, so it is listed before any note already in
            // the list.
            if (_refNote != null)
            {
                _resNotes.Insert(0, _refNote);
            }
        }

        // --------------------------------------------------------------- PvP

        /// <summary>Queues at the Nexus for a bout against another operator;
        /// the stake is taken by the server.</summary>
        async void MpFind()
        {
            // Only one search runs at a time: a join already out, or any matchmaking state other
            // than None, ends the call.
            if (_mpBusy || _mp != Mp.None) return;
            if (!Nexus.Ready)
            {
                Banner(Nexus.Banner ?? "THE NEXUS IS NOT CONNECTED");
                Sfx.Play("error", 1f);
                return;
            }
            // The first picked seed must be the player's own. An empty pick, or a first slot
            // flagged as an ally, is refused.
            if (_pick.Seeds.Count == 0 || (_pick.Ally.Count > 0 && _pick.Ally[0]))
            {
                Banner("AN OPERATOR BOUT NEEDS ONE OF YOUR OWN BUDDIES");
                return;
            }
            if (_pick.Resting != null)
            {
                ShowRefusal(_pick.Resting);
                return;
            }
            // A doctrine that is not unlocked is sent as an empty string.
            string doct = DoctrineUnlocked(_doctrine) ? _doctrine : "";
            // The kind is captured once, so a later change of _rivalKind does not change what this
            // search logs, mirrors or draws.
            _mpKind = _rivalKind;
            _mpBusy = true;
            // _mp becomes Finding before the await. MpCancel can set it back to None while the
            // join is out, which the check after the await detects.
            _mp = Mp.Finding;
            _mpT = 0f;
            _mpPollT = 0f;
            _mpRoom = null;
            _mpLine = "FINDING AN OPERATOR...";
            try
            {
                // The ante is capped at 12000 before it is sent; for example, an ante of 15000
                // joins with 12000.
                MpAnswer a = await Nexus.MpJoin(_mpKind, _def.Key, Math.Min(_ante, 12000), _pick.Seeds[0], doct);
                // A screen left while the join was out leaves the queue too (Leave cancels a search).
                if (this == null) { if (a.Status != "matched") { _mpQueue = a.Queue; MpCancel(null); } return; }
                // The balance after the server took the stake is mirrored before the outcome is
                // handled.
                MirrorTo(a.Bits, _mpKind + " stake");
                // An immediate match skips the queue; OnMatched stores the room and picks the next
                // state.
                if (a.Status == "matched" && a.Room != null)
                {
                    OnMatched(a.Room);
                    return;
                }
                if (_mp != Mp.Finding)
                {
                    // The search was cancelled while the join was out; the queue is left at once.
                    if (a.Queue > 0)
                    {
                        _mpQueue = a.Queue;
                        MpCancel("SEARCH CANCELLED - YOUR STAKE IS BACK");
                    }
                    return;
                }
                // A positive queue id is what MpTick needs before it starts polling and timing
                // out.
                _mpQueue = a.Queue;
                Debug.Log("[ARENA] " + _mpKind + " waiting in the queue (" + a.Queue + ")");
            }
            catch (NexusException ex)
            {
                if (this == null) return;
                _mp = Mp.None;
                // Only a Refused error that mentions "insufficient" gets the bits banner; every
                // other failure shows the exception's own text.
                bool bits = ex.Kind == NexusFail.Refused && ex.Message.IndexOf("insufficient", StringComparison.OrdinalIgnoreCase) >= 0;
                Banner(bits ? "NOT ENOUGH BITS FOR THAT STAKE" : ex.Say());
                Sfx.Play("error", 1f);
            }
            finally
            {
                // This is cleared in finally so that a failed join does not leave MpTick blocked.
                _mpBusy = false;
            }
        }

        /// <summary>Leaves the queue; the server hands the stake back.</summary>
        async void MpCancel(string why)
        {
            // The queue id is read and zeroed before the await, so a second cancel during the
            // request finds zero and returns at once.
            long queue = _mpQueue;
            _mp = Mp.None;
            _mpQueue = 0;
            // A zero queue means the join has not reached the queue yet, so there is nothing to ask
            // the server for here; MpFind leaves the queue when its join returns.
            if (queue <= 0) return;
            try
            {
                MpAnswer o = await Nexus.MpCancel(queue);
                if (this != null)
                {
                    // why is null when the caller wants no banner, as on the screen-left path in
                    // MpFind.
                    MirrorTo(o.Bits, "stake returned");
                    if (why != null) Banner(why);
                }
            }
            catch (NexusException ex)
            {
                // A failed cancel is only logged. _mp is already None and the queue id is gone, so
                // nothing here retries it.
                Debug.LogWarning("[ARENA] cancel: " + ex.Message);
            }
        }

        /// <summary>
        /// Called each frame and timed with unscaled delta, so a changed time scale does not
        /// stretch the waits. While a request is out (_mpBusy) it returns early, so polls never
        /// overlap and the timers pause meanwhile.
        /// </summary>
        void MpTick()
        {
            if (_mp == Mp.None || _mpBusy) return;
            float dt = Time.unscaledDeltaTime;
            _mpT += dt;
            _mpPollT += dt;
            // While finding, a zero queue id means the join has not answered yet, so no timeout or
            // poll runs.
            if (_mp == Mp.Finding && _mpQueue > 0)
            {
                // The timeout counts from the start of the join, since _mpT was reset in MpFind
                // and not when the queue id arrived.
                if (_mpT >= FindSec)
                {
                    MpCancel("NO OPERATOR ANSWERED - YOUR STAKE IS BACK");
                    return;
                }
                // The poll intervals are 1.5 s while finding, 1 s at the gate and 2 s while
                // waiting for a spec verdict.
                if (_mpPollT >= 1.5f)
                {
                    _mpPollT = 0f;
                    MpPoll();
                }
            }
            else if (_mp == Mp.Gate && _mpRoom != null && _mpPollT >= 1f)
            {
                _mpPollT = 0f;
                GatePoll();
            }
            else if (_mp == Mp.Spec && _mpRoom != null && _mpPollT >= 2f)
            {
                _mpPollT = 0f;
                SpecPoll();
            }
        }

        async void MpPoll()
        {
            _mpBusy = true;
            try
            {
                MpAnswer a = await Nexus.MpStatus(_mpQueue);
                // _mp is rechecked after the await because a cancel, timeout or match may have
                // changed it meanwhile.
                if (this == null || _mp != Mp.Finding) return;
                if (a.Status == "matched" && a.Room != null)
                {
                    MirrorTo(a.Bits, _mpKind + " matched");
                    OnMatched(a.Room);
                    return;
                }
                // A cancelled status means the server ended the search and returned the stake, so
                // only the state and balance are updated.
                if (a.Status == "cancelled")
                {
                    _mp = Mp.None;
                    Banner("THE SEARCH ENDED - YOUR STAKE IS BACK");
                    MirrorTo(a.Bits, "stake returned");
                }
            }
            catch (NexusException ex)
            {
                Debug.LogWarning("[ARENA] matchmaking: " + ex.Message);
            }
            finally
            {
                _mpBusy = false;
            }
        }

        /// <summary>A room was found: the lead starts resting, then a refereed
        /// room waits for the verdict and a live room waits at the gate.</summary>
        void OnMatched(MpRoom room)
        {
            _mpRoom = room;
            _mpQueue = 0;
            _mpT = 0f;
            // Starting the poll timer at 1 makes the first GatePoll due on the next tick, because
            // the gate polls at 1 s. A spec room waits one more second for its first poll.
            _mpPollT = 1f;
            string them = room.TheirName.Length > 0 ? Words.Shown(room.TheirName) : "AN OPERATOR";
            Debug.Log("[ARENA] matched: room " + room.Room + " " + room.Kind + " " + room.Mode + " vs " + them
                + " as the " + room.Role + " (side " + room.Side + "), pot " + (2 * room.Ante));
            Sfx.Play("reveal", 1f);
            try
            {
                long now = NowMs();
                // Side 0 is the host, so the player's lead is chosen by side; for example, side 1
                // takes GuestLead.
                string lead = room.Side == 0 ? room.HostLead : room.GuestLead;
                BattleRecRow rec = _store.BattleRec(lead);
                int level;
                long restMs, restUntil;
                // Fatigue.Apply derives the lead's new fatigue level and rest window from the
                // stored record; the old RestUntil is kept in Was.
                Fatigue.Apply(now, rec.RestUntil, rec.Fatigue, out level, out restMs, out restUntil);
                List<RestSet> rests = new List<RestSet>();
                rests.Add(new RestSet { Seed = lead, Level = level, RestMs = restMs, RestUntil = restUntil, Was = rec.RestUntil });
                // The ante is recorded with a zero-paid ServerPaid that carries the current
                // balance, since the stake was taken at the join.
                _store.EngageArena(room.Ante, null, rests, now, new ServerPaid { Paid = 0, Balance = _store.Bits });
            }
            catch (Exception ex)
            {
                // A failure to record the rest is only logged, so the match still proceeds.
                Debug.LogWarning("[ARENA] the lead's rest: " + ex.Message);
            }
            // A spec room can already be settled or void in the match answer; otherwise SpecPoll
            // waits for the referee.
            if (room.Kind == KSpec)
            {
                _mp = Mp.Spec;
                _mpLine = "MATCHED WITH " + them + " - THE REFEREE IS PLAYING IT...";
                if (room.Status == "settled" && room.Script.Length > 0)
                {
                    _mp = Mp.None;
                    StartSpec(room);
                    return;
                }
                if (room.Status == "void")
                {
                    _mp = Mp.None;
                    Banner("THE BOUT WAS VOID - YOUR STAKE IS BACK");
                }
            }
            else
            {
                _mp = Mp.Gate;
                _mpLine = "MATCHED WITH " + them + " - WAITING FOR BOTH TO ARRIVE";
                // The first ready call goes out at once, and GatePoll keeps repeating it
                // afterwards.
                GateReady();
            }
        }

        async void GateReady()
        {
            try
            {
                MpAnswer a = await Nexus.LiveReady(_mpRoom.Room);
                // _mp must still be Gate, because a GatePoll may have started or voided the room
                // meanwhile.
                if (this != null && _mp == Mp.Gate && a.Room != null)
                {
                    _mpRoom = a.Room;
                    if (a.Room.Started)
                    {
                        _mp = Mp.None;
                        StartLive(a.Room);
                    }
                }
            }
            catch (NexusException ex)
            {
                Debug.LogWarning("[ARENA] ready: " + ex.Message);
            }
        }

        /// <summary>Polls the live gate; past the gate's time the room is
        /// asked to abort.</summary>
        async void GatePoll()
        {
            _mpBusy = true;
            try
            {
                // Past LiveGateSec the room is asked to abort. If that answer is not void, the
                // ready call below still runs on this poll.
                if (_mpT >= LiveGateSec)
                {
                    MpAnswer aborted = await Nexus.LiveAbort(_mpRoom.Room);
                    if (this == null) return;
                    if (aborted.Room != null && aborted.Room.Status == "void")
                    {
                        _mp = Mp.None;
                        MirrorTo(aborted.Bits, "live void");
                        Banner(GateVoidLine(aborted.Room, "THE OPPONENT NEVER ARRIVED - YOUR STAKE IS BACK"));
                        return;
                    }
                }
                MpAnswer a = await Nexus.LiveReady(_mpRoom.Room);
                if (this == null || _mp != Mp.Gate) return;
                if (a.Room != null)
                {
                    _mpRoom = a.Room;
                    if (a.Room.Status == "void")
                    {
                        _mp = Mp.None;
                        Banner(GateVoidLine(a.Room, "THE BOUT WAS VOID - YOUR STAKE IS BACK"));
                        // The balance is fetched from the room with up to two tries, instead of
                        // being taken from this answer.
                        MpRoomBalance(2);
                        return;
                    }
                    if (a.Room.Started)
                    {
                        _mp = Mp.None;
                        StartLive(a.Room);
                    }
                }
            }
            catch (NexusException ex)
            {
                Debug.LogWarning("[ARENA] the gate: " + ex.Message);
            }
            finally
            {
                _mpBusy = false;
            }
        }

        /// <summary>The banner for a void gate: says who kept the stakes when
        /// only one side arrived.</summary>
        static string GateVoidLine(MpRoom room, string both)
        {
            // A room without a positive ante has no stakes to report, so the plain text is used.
            if (room == null || room.Ante <= 0) return both;
            bool meReady = room.Side == 0 ? room.HostReady : room.GuestReady;
            bool themReady = room.Side == 0 ? room.GuestReady : room.HostReady;
            // A payout equal to the ante, with no "stake is yours" reason, counts as a plain
            // return and gets the plain text.
            bool forfeited = room.Payout != room.Ante
                             || room.Why.IndexOf("stake is yours", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!forfeited) return both;
            // For example, with an ante of 100, a payout of 200 means this side took both stakes.
            // With a payout of 0, the ready flags decide, and any other combination of flags falls
            // back to the plain text.
            if (room.Payout > room.Ante || (meReady && !themReady))
            {
                return "THE OPPONENT NEVER ARRIVED - THEIR STAKE IS YOURS";
            }
            if (!meReady && themReady)
            {
                return "YOU WERE NOT READY IN TIME - YOUR STAKE WENT TO THE OTHER OPERATOR";
            }
            return both;
        }

        /// <summary>
        /// Fetches the room only to mirror its balance. On a Nexus failure it waits 3 s and calls
        /// itself with one try fewer, so 2 means at most two requests before the fallback banner.
        /// </summary>
        async void MpRoomBalance(int tries = 2)
        {
            long roomId = _mpRoom != null ? _mpRoom.Room : 0;
            try
            {
                MpAnswer a = await Nexus.MpRoom(roomId);
                if (this != null)
                {
                    MirrorTo(a.Bits, "stake returned");
                }
            }
            catch (NexusException ex)
            {
                Debug.LogWarning("[ARENA] the returned stake's balance did not come (" + ex.Message + ")"
                    + (tries > 1 ? " -- asking again in 3 s" : " -- the next sync shows it"));
                if (this == null) return;
                if (tries > 1)
                {
                    await Task.Delay(3000);
                    if (this != null) MpRoomBalance(tries - 1);
                }
                else
                {
                    Banner("YOUR STAKE IS BACK - YOUR BITS UPDATE WHEN THE ARCHIVE NEXT SYNCS");
                }
            }
        }

        async void SpecPoll()
        {
            _mpBusy = true;
            try
            {
                MpAnswer a = await Nexus.MpSettle(_mpRoom.Room);
                if (this == null || _mp != Mp.Spec) return;
                // A room is shown only when it is settled and carries a non-empty script to
                // replay.
                if (a.Room != null && a.Room.Status == "settled" && a.Room.Script.Length > 0)
                {
                    _mp = Mp.None;
                    StartSpec(a.Room);
                    return;
                }
                if (a.Room != null && a.Room.Status == "void")
                {
                    _mp = Mp.None;
                    MirrorTo(a.Bits, "spec void");
                    Banner("THE BOUT WAS VOID - YOUR STAKE IS BACK");
                    return;
                }
                // Past 40 s only the message changes; polling goes on with no timeout.
                if (_mpT > 40f)
                {
                    _mpLine = "THE REFEREE IS NOT ANSWERING - THE BOUT WAITS (IT SETTLES WHEN IT ANSWERS)";
                }
            }
            catch (NexusException ex)
            {
                Debug.LogWarning("[ARENA] spec: " + ex.Message);
            }
            finally
            {
                _mpBusy = false;
            }
        }

        void DrawMpSheet(float x, float w, float top, float bottom, float s, Palette P, bool land)
        {
            Fill(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.6f));
            // In landscape the sheet is at most 460 units wide times the scale; in portrait it is
            // 90% of the column. It is centred in the column.
            float sheetW = land ? Mathf.Min(w, 460f * s) : w * 0.9f;
            Rect box = UiLayout.Place(UiSchema.LobbyMp,
                new Rect(x + (w - sheetW) * 0.5f, Screen.height * 0.5f - 90f * s, sheetW, 180f * s),
                UiAnchor.Center);
            UIKit.DrawPanel(box, A(P.Surface, 0.97f), P.Gold, UiSchema.LobbyMp, 14f, 2.5f, 10f, 3f);
            HudRect(new Rect(0f, 0f, Screen.width, Screen.height));
            Label(new Rect(box.x, box.y + 14f * s, box.width, ZoneHead * s), _mpKind == KSpec ? "SPEC" : "LIVE", _sBigC, P.Gold);
            FitLabel(new Rect(box.x + 14f * s, box.y + 48f * s, box.width - 28f * s, 20f * s), _mpLine, _sMidC, P.Ink);
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 4f);
            // The countdown is in whole seconds left for the search or the gate; any other state
            // gets -1, which is shown as "...".
            int left = _mp == Mp.Finding ? Mathf.Max(0, (int)(FindSec - _mpT))
                : _mp == Mp.Gate ? Mathf.Max(0, (int)(LiveGateSec - _mpT))
                : -1;
            // The label string is rebuilt only when the whole second changes, not on every frame.
            if (left != _mpLeftKey)
            {
                _mpLeftKey = left;
                _mpLeftS = left >= 0 ? left + " S" : "...";
            }
            Label(new Rect(box.x, box.y + 74f * s, box.width, 18f * s), _mpLeftS, _sMidC, A(P.Dim, pulse));
            // The cancel button exists only while finding, so a gate or spec wait cannot be
            // cancelled from this sheet.
            if (_mp == Mp.Finding
                && UIKit.Button(new Rect(box.x + 16f * s, box.yMax - HeroH * s, box.width - 32f * s, 38f * s), "CANCEL", UIKit.Btn))
            {
                Sfx.Play("back", 1f);
                MpCancel("SEARCH CANCELLED - YOUR STAKE IS BACK");
            }
        }

        /// <summary>Shows a refereed bout the server already settled.</summary>
        async void StartSpec(MpRoom room)
        {
            // Rules of 46 and above need both leads' sheets from the Nexus before the replay.
            // _sheetsBusy stops a second call while a fetch is out, and finally clears it even if
            // the fetch throws.
            if (room.Rules >= 46)
            {
                if (_sheetsBusy) return;
                _sheetsBusy = true;
                bool fetched;
                try
                {
                    fetched = await FetchSheets(new string[] { room.HostLead, room.GuestLead });
                }
                finally
                {
                    _sheetsBusy = false;
                }
                if (this == null) return;
                if (!fetched)
                {
                    Banner("THE SPEC BOUT COULD NOT BE SHOWN - THE NEXUS DID NOT SEND THE SHEETS");
                    ToLobby();
                    return;
                }
            }
            // _spec is set before the replay starts; SpecEnd reads it and clears it.
            _spec = room;
            BattleRow row = RoomRow(room, room.Verdict, room.Script);
            if (!StartReplayRow(row, true))
            {
                _spec = null;
                Banner("THE SPEC BOUT COULD NOT BE SHOWN - IT IS SETTLED ON THE SERVER");
                ToLobby();
            }
        }

        BattleRow RoomRow(MpRoom room, Verdict v, string script)
        {
            // The row is built from this client's side: Lead, Rival, Result and the win counts
            // swap for the guest, while Team, RivalTeam and the doctrines keep host order.
            bool host = room.Side == 0;
            string mine = host ? room.HostLead : room.GuestLead;
            string theirs = host ? room.GuestLead : room.HostLead;
            // A verdict gives the host's result in Result and the guest's in Result1. No verdict,
            // or an empty result, records a draw.
            string result = v == null ? "draw" : (host ? v.Result : v.Result1);  // the client's view
            return new BattleRow
            {
                Mode = room.Mode,
                Lead = mine,
                Rival = theirs,
                RivalName = room.TheirName.Length > 0 ? room.TheirName : "AN OPERATOR",
                RivalKind = room.Kind,
                Result = result.Length > 0 ? result : "draw",
                Ante = room.Ante,
                Turns = v == null ? 0 : v.Turns,
                PWins = v == null ? 0 : (host ? v.PWins : v.RWins),
                RWins = v == null ? 0 : (host ? v.RWins : v.PWins),
                BattleId = room.Battle,
                Soul = room.Soul,
                Team = room.HostLead,
                RivalTeam = room.GuestLead,
                Detail = v == null ? "" : v.Detail,
                Doctrine = room.HostDoctrine,
                RivalDoctrine = room.GuestDoctrine,
                Stim = "",
                Script = script ?? "",
                Feats = "",
                Season = 0,
                Side = room.Side,
                Room = (int)room.Room,
                Refereed = "ok",
                Rules = room.Rules >= 46 ? 46 : (room.Rules >= 29 ? 29 : 27),
                Sheets = room.Rules >= 46 && _srvText.Length <= 65536 ? _srvText : ""
            };
        }

        void SpecEnd(string res)
        {
            _settled = true;
            MpRoom room = _spec;
            _spec = null;
            BattleRow br = _replayRow;
            _replaying = false;
            string verdict = room.Verdict == null ? "?" : room.Verdict.Result;
            // The replay's end is compared with the host-view verdict for the log only; "left"
            // skips the comparison. The recorded result is the row's, taken from this client's
            // side.
            if (res != "left" && res != verdict)
            {
                Debug.LogError("[ARENA] SPEC room " + room.Room + ": the replay ended " + res
                    + " but the referee's verdict is " + verdict + " (host view) -- the verdict stands");
            }
            else if (res != "left")
            {
                Debug.Log("[ARENA] SPEC room " + room.Room + " " + res + ": the show matched the referee's"
                    + " verdict (" + verdict + ", host view) -- this phone " + br.Result + ", paid " + room.Payout);
            }
            try
            {
                List<KeyValuePair<string, string>> cards = new List<KeyValuePair<string, string>>();
                cards.Add(new KeyValuePair<string, string>(br.Lead, br.Result));
                // One card is recorded for the lead, with the room's payout and the Nexus balance.
                _balance = _store.RecordBattle(br, _log, cards,
                    new ServerPaid { Paid = room.Payout, Balance = Nexus.Bits }, null);
            }
            catch (Exception ex)
            {
                Fail("THE RECORD FAILED", ex);
                _balance = _store.Bits;
            }
            // The result-screen state is reset so the result view shows only the spec notes, with
            // no unlocks or escrow.
            _result = br;
            _recAfter = _store.BattleRec(br.Lead);
            _unlocked = null;
            _escrowed = 0;
            _resNotes.Clear();
            _resNotes.Add("SPEC - REFEREED");
            if (room.Payout > 0)
            {
                _resNotes.Add("THE POT: " + N(room.Payout));
            }
            _resultT = 0f;
            _mode = Mode.Result;
            _compare = false;
            _bench = false;
            // In demo mode the match count goes up and the next demo step is set to 4.
            if (_demo)
            {
                _demoMatches = _demoMatches + 1;
                _demoNext = 4f;
            }
        }

        static string MirrorWord(string w)
        {
            // Turns a result into the other side's view: won and lost swap, forfeit becomes won,
            // and anything else (such as draw) stays as it is.
            return w == "won" ? "lost" : (w == "lost" ? "won" : (w == "forfeit" ? "won" : w));
        }

        ModePlan LivePlan(MpRoom room)
        {
            BattleRules rules = ReplayPlan.RulesOf(room.Rules);
            // The host lead always comes first and the guest lead is the rival, whatever side this
            // client is on. A card resolver is passed only when the rules value is 4 or more.
            return new ModePlan(ModeDef.Of(room.Mode), new string[] { room.HostLead }, null,
                new string[] { room.GuestLead }, room.Soul, room.Battle, rules,
                (int)rules >= 4 ? new CardResolver(CardOf) : null)
            {
                Doct = string.IsNullOrEmpty(room.HostDoctrine) ? null : Doctrines.Of(room.HostDoctrine),
                RivalDoct = string.IsNullOrEmpty(room.GuestDoctrine) ? null : Doctrines.Of(room.GuestDoctrine)
            };
        }

        static string LiveSum(int round, int seq, BattleState st)
        {
            // Builds a pipe-joined snapshot of round, sequence, both hit points, both energies and
            // the turn; for example, round 2, seq 7 gives "2|7|30|18|5|3|11".
            Participant[] p = st.Participants;
            return round + "|" + seq + "|" + p[0].CurrentHp + "|" + p[1].CurrentHp
                + "|" + p[0].Energy + "|" + p[1].Energy + "|" + st.Turn;
        }

        static bool ShadowApply(LiveRun L, int side, char tok, int seq, out string why)
        {
            // Refuses with a reason when the battle is over, when it is not that side's turn, or
            // when the token maps to no affordable action. On success it advances the state,
            // appends the side digit and token to Moves, and resets the turn timer.
            why = null;
            if (L.Over)
            {
                why = "after the end"; return false;
            }
            if (side != L.St.CurrentActorIndex)
            {
                why = "out of turn"; return false;
            }
            string act = BattleScript.ActionOf(tok);
            if (act == null || !SmartAi.Affordable(L.St, L.St.Participants[side], act))
            {
                why = "not affordable"; return false;
            }
            L.St = Battle.ExecuteTurn(L.St, act);
            L.Shadow.MoveCount += 1;
            L.LastSum = LiveSum(L.Shadow.Round, seq, L.St);
            L.Moves += side.ToString() + tok;
            L.TurnT = 0f;
            // The round goes on while the battle is active and the shadow's cap has not been
            // reached; otherwise its outcome goes to OnEnd.
            if (L.St.IsActive && !L.Shadow.CapReached) return true;
            // -1 means no winner: either a round stopped by the cap or a finished battle without a
            // winner.
            int outcome = L.St.IsActive ? -1 : (L.St.Winner == null ? -1 : L.St.Winner.Value);
            if (L.Shadow.OnEnd(outcome, L.St).Kind == NextKind.Over)
            {
                L.Over = true; return true;
            }
            // When the bout is not over, the next round's state replaces the finished one.
            L.St = L.Shadow.Advance();
            return true;
        }
    }
}

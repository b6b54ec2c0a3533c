/*
 * Runs a LIVE duel against another phone and draws the battle screen's bench, survival and compare
 * sheets. LiveTick runs every frame: it advances the turn, settle and show clocks, polls the Nexus
 * for new moves, and sends a basic move when this phone's clock runs out. Polled moves are checked
 * on a local shadow with ShadowApply and then appended to the playback feed. This phone's own
 * moves go out through LiveAct and are played only after the Nexus accepts them. LiveSettleNow
 * asks the referee and hands off to LiveEnd or LiveVoid, which set _settled and clear _live. The
 * async handlers share the LiveRun object, guard re-entry with its Polling, Sending and Settling
 * flags, and after each await compare _live with their captured copy so that a reply for a
 * finished duel is dropped.
 */
using System;
using System.Collections.Generic;
using Buddies.Arena.Director;
using Buddies.Arena.Kit;
using Buddies.Body;
using Buddies.Cards;
using Buddies.Core;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Data;
using Buddies.Net;
using Buddies.Scan;
using Phase = Buddies.Arena.Director.Phase;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.Arena
{
    /// <summary>
    /// THE BATTLE APP - the screen that makes a Buddies card FIGHT. The whole scene is drawn with the
    /// immediate-mode GUI. A LIVE duel is played move by move against another phone: the Nexus keeps
    /// the record, and its referee decides the result.
    /// </summary>
    public sealed partial class ArenaScreen : MonoBehaviour
    {
        /// <summary>
        /// Each async handler copies this into a local before awaiting, so after the await an
        /// inequality with the field means the duel ended or was replaced.
        /// </summary>
        private LiveRun _live;               // the LIVE duel in progress, null when there is none

        // ---------------- the duel screen ----------------

        private void LiveTick(BattleDirector d)
        {
            LiveRun L = _live;
            // Once the books are closed, no clock, poll or auto-move runs again for this screen.
            if (L == null || _settled) return;
            // Unscaled time keeps the duel clocks running even if the game's time scale is slowed
            // or paused.
            float dt = Time.unscaledDeltaTime;
            L.PollT += dt;
            // The turn clock counts only while nothing is still animating: the feed must have
            // finished playing and, on this phone's turn, the director must also be waiting for
            // input.
            bool inTurnStep = L.MyTurn
                ? d.Phase == Phase.AwaitInput && L.Feed.Done
                : L.Feed.Done;
            if (inTurnStep) L.TurnT += dt;
            // A negative SettleT means no settle retry is scheduled. LiveSettleNow sets it to 3, 5
            // or 10 seconds, and crossing zero here retries quietly.
            if (L.SettleT >= 0f)
            {
                L.SettleT -= dt;
                if (L.SettleT < 0f) LiveSettleNow(false);
            }
            // ShowWait is armed by LivePoll when the room is settled while the local duel is
            // already over. It gives the playback up to 12 seconds before settlement is forced,
            // unless a settle is already in flight.
            if (L.ShowWait >= 0f)
            {
                L.ShowWait -= dt;
                if (L.ShowWait < 0f && !L.Settling) LiveSettleNow(false);
            }
            // When the duel is over and the director has a real result at MatchEnd, settle 2.2
            // seconds later once the end show is done. The return skips polling and the turn clock
            // for the rest of the match.
            if (L.Over && d.MatchResult != -2 && d.Phase == Phase.MatchEnd)
            {
                _endT += dt;
                if (_endT > 2.2f && d.EndShowDone && !L.Settling && L.SettleT < 0f)
                    LiveSettleNow(false);
                return;
            }
            // While the opponent is to move, the record is read every 0.7 s. Otherwise it is read
            // every 3 s, mainly to notice forfeits and room changes.
            bool watching = !L.Over && !L.MyTurn;
            // Only one poll is ever in flight, because Polling stays set until its finally block
            // runs.
            if (!L.Polling && L.PollT >= (watching ? 0.7f : 3f))
            {
                L.PollT = 0f;
                LivePoll();
            }
            // Same conditions as LiveCanAct minus the settle checks, plus the clock. Sending is
            // set by LiveAct, so the auto-basic fires once and not on every frame while the
            // request is out.
            if (L.MyTurn && d.Phase == Phase.AwaitInput && L.Feed.Done && !L.Sending
                && L.TurnT >= LiveTurnSec)
            {
                Banner("THE CLOCK RAN OUT - BASIC WAS SENT");
                LiveAct("basic");
            }
        }

        /// <summary>Can this phone act right now in LIVE mode?</summary>
        private bool LiveCanAct(BattleDirector d)
        {
            LiveRun L = _live;
            // Buttons use this. It also refuses while a settle request is open or the duel is
            // closed.
            return L != null && L.MyTurn && !L.Sending && !L.Settling
                && d.Phase == Phase.AwaitInput && L.Feed.Done && !_settled;
        }

        private async void LivePoll()
        {
            LiveRun L = _live;
            L.Polling = true;
            try
            {
                // Asks for the moves recorded after this phone's last applied sequence number.
                LiveMovesAnswer a = await Nexus.LiveMoves(L.Room.Room, L.Seq);
                // Unity's overloaded equality makes a destroyed component compare equal to null,
                // so a reply arriving after the screen was torn down is ignored.
                if (this == null || _live != L) return;
                // A good answer resets the consecutive-failure count used for the banner below.
                L.NetFails = 0;
                foreach (LiveMove m in a.Moves)
                {
                    // Only moves that continue the sequence without a gap are applied. For
                    // example, with Seq 4 and moves 5, 6, 8 returned, 5 and 6 are applied and the
                    // loop stops, leaving the rest for a later poll.
                    if (m.Seq != L.Seq + 1) break;
                    // A token that is not exactly one character is passed to the shadow as '?'.
                    // Any move the shadow refuses hands the whole duel to the referee and stops
                    // reading.
                    if (!ShadowApply(L, m.Side, m.Tok.Length == 1 ? m.Tok[0] : '?', m.Seq, out string why))
                    {
                        L.Violation = "move " + m.Seq + " by side " + m.Side + " (" + m.Tok + "): " + why;
                        Debug.LogError("[ARENA] LIVE protocol: " + L.Violation + " -- asking the referee");
                        LiveSettleNow(true);
                        return;
                    }
                    // The sequence number advances only after the shadow accepted the move, so a
                    // refused move is requested again on the next poll.
                    L.Seq = m.Seq;
                    L.Feed.Append(m.Tok[0]);
                    // Checksums are compared only on the opponent's moves that carry one. A
                    // mismatch is counted and logged but does not stop play, because the referee
                    // judges from the record.
                    if (m.Side != L.Side && m.Sum.Length > 0 && m.Sum != L.LastSum)
                    {
                        L.Desyncs++;
                        Debug.LogWarning("[ARENA] LIVE DESYNC at move " + m.Seq + ": theirs " + m.Sum
                                         + " / ours " + L.LastSum + " -- the record rules (the referee replays it)");
                    }
                }
                if (a.Room != null)
                {
                    // A forfeit or any status other than "open" ends polling play. A normal
                    // settled room while the local duel is over waits for the show, and every
                    // other case asks the referee at once.
                    if (a.Room.ForfeitSide >= 0 || a.Room.Status != "open")
                    {
                        L.Room = a.Room;
                        if (a.Room.Status == "settled" && a.Room.ForfeitSide < 0 && L.Over)
                        {
                            // The show timer is armed only if it is not already counting, so
                            // repeated polls do not keep extending it.
                            if (L.ShowWait < 0f) L.ShowWait = 12f;
                        }
                        else LiveSettleNow(true);
                    }
                }
            }
            catch (NexusException e)
            {
                if (this == null || _live != L) return;
                // The pre-increment compare shows the banner exactly once, on the fourth failure
                // in a row, without repeating it on later failures.
                if (++L.NetFails == 4) Banner("THE NEXUS IS NOT ANSWERING - THE DUEL WAITS FOR IT");
                Debug.LogWarning("[ARENA] LIVE poll: " + e.Message);
            }
            finally
            {
                // Clearing the flag only for the same duel keeps a stale reply from touching a
                // newer run's state.
                if (_live == L) L.Polling = false;
            }
        }

        /// <summary>
        /// Take this phone's own turn: work out the checksum the move leaves behind, then write the
        /// move to the record. Only a move the Nexus took is played here.
        /// </summary>
        private async void LiveAct(string slot)
        {
            LiveRun L = _live;
            // Ignores taps while a move is in flight, after the duel is over, or when it is not
            // this phone's turn.
            if (L == null || L.Sending || L.Over || !L.MyTurn) return;
            // Energy is checked locally before anything goes to the Nexus. The ultimate gets its
            // own message.
            if (!SmartAi.Affordable(L.St, L.St.Participants[L.Side], slot))
            {
                Sfx.Play("error", 1f);
                Banner(slot == "ultimate" ? "THE ULTIMATE NEEDS 100 ENERGY" : "NOT ENOUGH ENERGY");
                return;
            }
            // The slot name is turned into the single-letter token that the record stores.
            char tok = BattleScript.LetterOf(slot);
            // The turn is run on the local state to obtain the resulting state. LiveSum turns that
            // state, with the shadow's round and the next sequence number, into the checksum sent
            // with the move.
            BattleState ev = Battle.ExecuteTurn(L.St, slot);
            string sum = LiveSum(L.Shadow.Round, L.Seq + 1, ev);
            // Sending blocks further taps and the auto-basic in LiveTick until the Nexus answers.
            L.Sending = true;
            try
            {
                // The move is written at L.Seq + 1. If the record has already moved past that, the
                // Nexus reports a race instead of accepting.
                LiveMoveAnswer a = await Nexus.LiveMove(L.Room.Room, L.Seq + 1, tok.ToString(), sum);
                if (this == null || _live != L) return;
                if (a.Ok)
                {
                    // The shadow and feed take the move only after the Nexus accepted it, and they
                    // use the sequence number the Nexus returned.
                    if (!ShadowApply(L, L.Side, tok, a.Seq, out string why))
                    {
                        Debug.LogError("[ARENA] LIVE: my own move would not apply (" + why + ")");
                        return;
                    }
                    L.Seq = a.Seq;
                    L.Feed.Append(tok);
                    Sfx.Play("confirm", 1f);
                    if (Haptics.Enabled) Haptics.Tick();
                }
                else if (a.Raced)
                {
                    Debug.LogWarning("[ARENA] LIVE: the record moved first (next " + a.Next + ") -- reading it");
                    // 99 is above both polling intervals, so the next LiveTick polls immediately
                    // and picks up the move that won the race.
                    L.PollT = 99f;
                }
                else if (a.Closed)
                {
                    // The room no longer accepts moves, so the referee is asked for the verdict.
                    LiveSettleNow(true);
                }
                else Banner(a.Why.Length > 0 ? a.Why.ToUpperInvariant() : "THE MOVE WAS NOT TAKEN");
            }
            catch (NexusException e)
            {
                // On a network failure nothing is applied locally, so tapping again resends the
                // same move at the same sequence number.
                if (this != null)
                {
                    Banner("THE MOVE DID NOT REACH THE NEXUS - TAP AGAIN");
                    Debug.LogWarning("[ARENA] LIVE move: " + e.Message);
                }
            }
            finally
            {
                if (_live == L) L.Sending = false;
            }
        }

        /// <summary>
        /// Pull the referee's verdict, then close this phone's books when the room is over.
        /// One caller at a time.
        /// </summary>
        private async void LiveSettleNow(bool claim)
        {
            LiveRun L = _live;
            // The Settling flag lets only one request run at a time, and nothing is asked once the
            // duel is closed.
            if (L == null || L.Settling || _settled) return;
            L.Settling = true;
            try
            {
                LiveSettleAnswer a = await Nexus.LiveSettle(L.Room.Room);
                if (this == null || _live != L) return;
                // Pending means the referee has no verdict yet. LiveTick retries after 3 s, and
                // the banner appears only when the player or a state change asked for the verdict.
                if (a.Pending)
                {
                    L.SettleT = 3f;
                    if (claim) Banner("THE REFEREE IS NOT ANSWERING - ASKING AGAIN");
                    return;
                }
                // A disputed record is logged loudly and retried every 10 s. The duel stays open
                // on this phone.
                if (a.Disputed)
                {
                    Debug.LogError("[ARENA] LIVE room " + L.Room.Room + ": the referee could not judge the"
                                   + " record: " + a.Why);
                    Banner("THE REFEREE COULD NOT JUDGE THIS DUEL - REPORT IT");
                    L.SettleT = 10f;
                    return;
                }
                // Any of the three signals counts as the end. A room that was already settled on
                // an earlier call still closes this phone's books.
                bool ended = a.Over || a.Already || (a.Room != null && a.Room.Status == "settled");
                // Void is checked before the end case, so a void room never writes a battle row.
                if (a.Room != null && a.Room.Status == "void")
                {
                    LiveVoid(a.Room, a.Bits);
                    return;
                }
                // If the room is still live, nothing changes locally and polling carries on.
                if (!ended)
                {
                    if (claim) Banner(a.ToMove == L.Side ? "IT IS YOUR MOVE" : "NOT YET - THE OPPONENT STILL HAS TIME");
                    return;
                }
                // Falls back to the stored room when the answer carries none.
                LiveEnd(a.Room ?? L.Room, a.Bits);
            }
            catch (NexusException e)
            {
                if (this != null)
                {
                    Banner(e.Say());
                    // After a network error the settle is retried in 5 s through SettleT.
                    L.SettleT = 5f;
                }
            }
            finally
            {
                if (_live == L) L.Settling = false;
            }
        }

        /// <summary>Forfeit the duel, then ask the referee for the verdict.</summary>
        private async void LiveForfeitNow()
        {
            LiveRun L = _live;
            if (L == null) return;
            // A failed forfeit request is only logged. The settle request still goes out, so the
            // referee's view of the room decides.
            try { await Nexus.LiveForfeit(L.Room.Room); }
            catch (NexusException e) { Debug.LogWarning("[ARENA] LIVE forfeit: " + e.Message); }
            if (this != null && _live == L) LiveSettleNow(true);
        }

        /// <summary>
        /// The Nexus decided the duel: this phone writes its own row and shows the result.
        /// </summary>
        private void LiveEnd(MpRoom room, int bits)
        {
            LiveRun L = _live;
            // Set first, so LiveTick and any later settle call stop at once.
            _settled = true;
            Verdict v = room.Verdict;
            // The move script is stored only for a duel decided by play. Forfeits and timeouts
            // record an empty script.
            BattleRow row = RoomRow(room, v, v != null && v.By == "play" ? LiveScript(L) : "");
            MirrorTo(bits, "live " + row.Result);
            try
            {
                // The balance passed to the store is the Nexus's bit count when one was returned
                // (non-negative), otherwise the store's own. Paid stays 0 because the pot is
                // handled by the Nexus.
                _balance = _store.RecordBattle(row, _log, new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>(row.Lead, row.Result),
                }, new ServerPaid { Paid = 0, Balance = bits >= 0 ? bits : _store.Bits }, null);
            }
            catch (Exception e)
            {
                // If writing the row fails, the result screen still shows and the balance falls
                // back to what the store holds.
                Fail("THE RECORD FAILED", e);
                _balance = _store.Bits;
            }
            row.Payout = room.Payout;
            string by = v != null ? v.By : "";
            Debug.Log("[ARENA] LIVE room " + room.Room + " decided: " + (v != null ? v.Result + " / " + v.Result1
                      + " by " + by : "?") + " -- this phone " + row.Result + ", paid " + room.Payout
                      + (L.Desyncs > 0 ? " (" + L.Desyncs + " checksum mismatches logged)" : ""));
            _result = row;
            _recAfter = _store.BattleRec(row.Lead);
            _unlocked = null;
            _escrowed = 0;
            _resNotes.Clear();
            // The first note follows how the verdict was reached. For forfeit and abandoned it is
            // worded from this phone's side using row.Result.
            _resNotes.Add(by == "forfeit" ? (row.Result == "won" ? "THEY FORFEITED" : "YOU FORFEITED")
                : by == "abandoned" ? (row.Result == "won" ? "THEY WENT SILENT" : "THE CLOCK RAN OUT ON YOU")
                : by == "protocol" ? "A MOVE OUT OF TURN - THE REFEREE RULED" : "LIVE - REFEREED");
            if (room.Payout > 0) _resNotes.Add("THE POT: " + N(room.Payout));
            // Clearing _live makes every in-flight poll, move or settle reply drop out at its
            // identity check.
            _live = null;
            _resultT = 0f;
            _mode = Mode.Result;
            _compare = false;
            _bench = false;
            if (_demo)
            {
                _demoMatches++;
                // Demo mode counts the match and schedules the next step 4 s later.
                _demoNext = 4f;        // read the verdict for a moment, then walk straight on
            }
        }

        /// <summary>A duel the Nexus voided: the stakes come back, no row is written here,
        /// and the lobby returns.</summary>
        private void LiveVoid(MpRoom room, int bits)
        {
            // Closing the books and clearing the run here has the same effect as in LiveEnd: the
            // tick loop stops and pending replies are ignored.
            _settled = true;
            _live = null;
            _escrowed = 0;
            MirrorTo(bits, "live void");
            Debug.Log("[ARENA] LIVE room " + room.Room + " is VOID (" + room.Why + ") -- the stakes are back");
            Banner("THE DUEL WAS VOID - YOUR STAKE IS BACK");
            ToLobby();
            if (_demo)
            {
                _demoMatches++;
                _demoNext = 4f;        // a void duel is still an ended one - the loop goes on
            }
        }

        /// <summary>The moves of a finished LIVE duel: every second character of its move record.</summary>
        private static string LiveScript(LiveRun L)
        {
            // With no run there is no script.
            if (L == null) return "";
            var sb = new System.Text.StringBuilder(L.Moves.Length / 2 + 1);
            // Takes the characters at indexes 1, 3, 5 and so on. For example, "xAyB" gives "AB".
            for (int i = 1; i < L.Moves.Length; i += 2) sb.Append(L.Moves[i]);
            return sb.ToString();
        }

        // the clock's words are built again only when whose turn or the seconds change
        private string CueText(bool mine, int sec)
        {
            // Whose turn is encoded as 100000 added to the seconds, so that one integer identifies
            // the text. For example, this phone's turn with 12 s left gives key 100012.
            int key = (mine ? 100000 : 0) + sec;
            // The string is rebuilt only when the key changes, not on every GUI pass.
            if (key != _cueKey)
            {
                _cueKey = key;
                // Falls back to a generic name when the room has no opponent name.
                string who = _live != null && _live.Room.TheirName.Length > 0
                    ? Words.Shown(_live.Room.TheirName).ToUpperInvariant() : "THE OPPONENT";
                _cueS = mine ? "YOUR MOVE  " + sec + " S" : "WAITING FOR " + who + "  " + sec + " S";
            }
            return _cueS;
        }

        /// <summary>
        /// The LIVE strip in the choice row's place: whose turn, on a clock - and, once the
        /// opponent's clock runs dry, the button that claims the verdict.
        /// </summary>
        private void LiveCue(Rect r, BattleDirector d, float s, Palette P)
        {
            LiveRun L = _live;
            if (L == null) return;
            // Once the duel is over, only the judging message shows.
            if (L.Over)
            {
                Label(r, "THE REFEREE IS JUDGING...", _sMidC, P.Dim);
                return;
            }
            if (L.MyTurn)
            {
                // On this phone's turn the strip stays empty while playback runs, unless a move is
                // being sent.
                if (!L.Sending && (d.Phase != Phase.AwaitInput || !L.Feed.Done))
                    return;
                // Remaining seconds never go below 0, and the text turns red at 5 or fewer. The
                // pulse keeps alpha between 0.1 and 1.0.
                int left = Mathf.Max(0, (int)(LiveTurnSec - L.TurnT));
                float pulse = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 4f);
                Label(r, L.Sending ? "SENDING..." : CueText(true, left), _sBigC,
                      A(left <= 5 ? P.Red : P.Gold, pulse));
                return;
            }
            // On the opponent's turn the strip counts elapsed seconds up. After LiveStaleSec it
            // turns into a button that asks the referee with claim set.
            if (L.TurnT >= LiveStaleSec)
            {
                if (UIKit.Button(new Rect(r.center.x - 120f * s, r.y - 8f * s, 240f * s, r.height + 8f * s),
                    L.Settling ? "..." : "CLAIM THE VERDICT", UIKit.BtnPri))
                {
                    Sfx.Play("confirm", 1f);
                    LiveSettleNow(true);
                }
            }
            else Label(r, CueText(false, (int)L.TurnT), _sMidC, P.Dim);
        }

        // ---------------- deploy + tag in (the source's tag-team sheet) ----------------

        private void DrawBenchSheet(float x, float w, float top, float bottom, float s, Palette P,
                                    bool land, bool mustPick)
        {
            BattleDirector d = _rig.Dir;
            ModePlan plan = d.Plan;
            // Darkens the whole screen behind the sheet.
            Fill(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.55f));
            Rect sheet = SheetRect(x, w, top, bottom, s, land, 600f);
            sheet = UiLayout.Place(UiSchema.ArenaBench, sheet, UiAnchor.Center);
            UIKit.DrawPanel(sheet, A(P.Surface, 0.97f), mustPick ? P.Red : P.Teal, UiSchema.ArenaBench, 14f, 2.5f, 8f, 3f);
            HudRect(new Rect(0f, 0f, Screen.width, Screen.height));
            Label(new Rect(sheet.x + 14f * s, sheet.y + 6f * s, sheet.width - 60f * s, 24f * s),
                  mustPick ? "DEPLOY A CARD" : "TAG IN A CARD", _sBig, mustPick ? P.Red : P.Teal);
            // The explanation depends on whether a pick is forced and on the mode's free-tag rule.
            string why = mustPick ? "your buddy is down - send in another"
                       : (plan.Def.FreeTag ? "swap any time - the one coming out keeps its health"
                                           : "it comes in fresh, then the rival moves - once a round");
            Label(new Rect(sheet.x + 14f * s, sheet.y + 30f * s, sheet.width - 60f * s, 16f * s), why, _sTiny, P.Dim);
            // When a pick is forced there is no back button, so the sheet cannot be dismissed
            // without deploying.
            if (!mustPick && UIKit.IconButton(new Rect(sheet.xMax - 42f * s, sheet.y + 6f * s, 34f * s, 34f * s), "back", P.Ink))
            {
                _bench = false;
                return;
            }
            float rowH = 54f * s, gap = 6f * s;
            Rect listR = new Rect(sheet.x + 8f * s, sheet.y + HeroH * s, sheet.width - 16f * s, sheet.height - 60f * s);
            // rival counts the cards that will get a row: every team-0 card except the active one
            // and any that are down. That count sets the scroll height.
            int rival = 0;
            for (int i = 0; i < plan.Team[0].Count; i++)
                if (i != plan.Active[0] && !plan.Team[0][i].Down) rival++;
            float contentH = rival * (rowH + gap);
            // The scroll offset is kept between 0 and the overflow, so a shrinking list never
            // leaves it past the end.
            _pickMax = Mathf.Max(0f, contentH - listR.height);
            _pickY = Mathf.Clamp(_pickY, 0f, _pickMax);
            // Rows are narrowed by 16 px scaled only when the list overflows, which leaves room
            // for the scrollbar.
            float rowW = listR.width - (contentH > listR.height ? 16f * s : 0f);
            int pickedIdx = -1;
            int rowSlot = 0;
            GUI.BeginGroup(listR);
            for (int i = 0; i < plan.Team[0].Count; i++)
            {
                Card cd = plan.Team[0][i];
                if (i == plan.Active[0] || cd.Down) continue;
                // rowSlot is separate from i because skipped cards take no slot. The card index i
                // is what gets picked.
                Rect row0 = new Rect(0f, rowSlot * (rowH + gap) - _pickY, rowW, rowH);
                row0 = UiLayout.Place(UiSchema.ArenaBenchRow, row0, UiAnchor.TopLeft);
                rowSlot++;
                // Rows outside the visible list are not drawn, but their slot was already counted
                // so later rows stay in place.
                if (row0.yMax < 0f || row0.y > listR.height) continue;
                Color rc = ArchiveTheme.Rarity(cd.E.Rarity);
                UIKit.DrawPanel(row0, P.Deep, A(rc, 0.70f), UiSchema.ArenaBenchRow, 10f, 2f, 0f, 2f);
                Texture2D st = _stills != null ? _stills.Get(cd.Seed) : null;
                Rect thumb = new Rect(row0.x + 6f * s, row0.y + 4f * s, (rowH - 8f * s) * 256f / 300f, rowH - 8f * s);
                if (st != null && Event.current.type == EventType.Repaint) GUI.DrawTexture(thumb, st, ScaleMode.ScaleToFit);
                FitLabel(new Rect(thumb.xMax + 10f * s, row0.y + 5f * s, row0.width * 0.5f, 22f * s),
                    Data.BuddyName.Upper(cd.E) + (cd.Ally ? "  (ALLY)" : ""), _sMid, rc);
                Label(new Rect(thumb.xMax + 10f * s, row0.y + 28f * s, row0.width * 0.6f, 18f * s),
                    (cd.E.FormFactor ?? "").ToUpperInvariant() + "   " + Passives.Of(cd.E).Label.ToUpperInvariant(), _sTiny, P.Dim);
                // Health fraction is Bank over Hp × 5, rounded, with a divisor of at least 1, and
                // a negative Bank means full health. For example, Hp 40 gives 200, and Bank 150
                // gives 0.75.
                float frac = cd.Bank >= 0 ? Mathf.Clamp01(cd.Bank / (float)Mathf.Max(1, Mathf.RoundToInt(cd.E.Stats.Hp * 5f))) : 1f;
                Rect hb = new Rect(row0.xMax - 120f * s, row0.y + 17f * s, 110f * s, 20f * s);
                Plain.Meter(hb, frac, Plain.LevelSmooth(frac));
                OutLabel(hb, cd.Bank >= 0 ? HS(28, cd.Bank, 0, 0) : "FULL HEALTH", _sTinyC, Color.white);
                // A press that ends a scroll drag does not pick a card.
                if (UIKit.Button(row0, "", GUIStyle.none) && !_pickDragged) pickedIdx = i;
            }
            GUI.EndGroup();
            ListScroll(listR, contentH);
            if (pickedIdx < 0) return;
            // The director decides whether the move is allowed. The sheet closes only when it was.
            bool landed = mustPick ? d.ChooseDeploy(pickedIdx) : d.TagIn(pickedIdx);
            if (landed) { _bench = false; Sfx.Play("confirm", 1f); }
            else Sfx.Play("error", 1f);
        }

        // ---------------- SURVIVAL controls + score ceremony ----------------

        private void DrawSurvivalSheet(float x, float w, float s, Palette P, bool land)
        {
            BattleDirector d = _rig.Dir;
            ModePlan plan = d.Plan;
            // Pay is computed from the escrow clamped to zero, so a negative escrow never lowers
            // it.
            int pay = plan.SurvivalPay(Mathf.Max(0, _escrowed));
            float cw = land ? Mathf.Min(w, 460f * s) : w * 0.94f;
            float ch = 214f * s;
            // Landscape places the card on the right, centered vertically. Portrait centers it
            // horizontally at 56% of the screen height.
            Rect card = land ? new Rect(x + w - cw, Screen.height * 0.5f - ch * 0.5f, cw, ch)
                             : new Rect(x + (w - cw) * 0.5f, Screen.height * 0.56f, cw, ch);
            card = UiLayout.Place(UiSchema.ArenaSurvival, card, land ? UiAnchor.CenterRight : UiAnchor.Center);
            UIKit.DrawPanel(card, A(P.Surface, 0.96f), P.Gold, UiSchema.ArenaSurvival, 14f, 2.5f, 10f, 3f);
            HudRect(new Rect(0f, 0f, Screen.width, Screen.height));
            Label(new Rect(card.x, card.y + 10f * s, card.width, ZoneHead * s), HS(20, plan.Streak, 0, 0), _sBigC, P.Green);
            Label(new Rect(card.x, card.y + 38f * s, card.width, 18f * s), HS(21, plan.LastHeal, 0, 0), _sMidC, P.Green);
            Rect payR = new Rect(card.center.x - 100f * s, card.y + 62f * s, 200f * s, 36f * s);
            payR = UiLayout.Place(UiSchema.ArenaSurvivalPay, payR, UiAnchor.TopLeft);
            UIKit.DrawPanel(payR, A(P.Deep, 0.95f), P.Gold, UiSchema.ArenaSurvivalPay, 10f, 2f, 6f, 2f);
            Icon(new Rect(payR.x + 12f * s, payR.y + 8f * s, 20f * s, 20f * s), "bits", P.Gold);
            Label(new Rect(payR.x + 38f * s, payR.y, payR.width - 44f * s, payR.height), HS(22, pay, 0, 0), _sMid, P.Gold);
            Label(new Rect(card.x + 14f * s, payR.yMax + 4f * s, card.width - 28f * s, 30f * s),
                  "the next foe is tougher - lose and your bet is gone", _sDimC, P.Dim);
            float half = (card.width - 36f * s) / 2f;
            float by = card.yMax - HeroH * s;
            // The && only calls SurvivalNext when the button was pressed, and the sound plays only
            // if the director took the action.
            if (UIKit.Button(new Rect(card.x + 12f * s, by, half, 42f * s), "NEXT FOE", UIKit.BtnPri) && d.SurvivalNext())
                Sfx.Play("confirm", 1f);
            // The cash-out label shows the escrow plus the pay that would be added to it.
            if (UIKit.Button(new Rect(card.x + 24f * s + half, by, half, 42f * s),
                             HS(23, _escrowed + pay, 0, 0), UIKit.Btn) && d.SurvivalCashOut())
                Sfx.Play("coins", 1f);
        }

        // ---------------- intelligence compare overlay ----------------

        private void DrawCompare(float x, float w, float top, float bottom, float s, Palette P, bool land)
        {
            Entity a = null, b = null;
            Participant pa = null, pb = null;
            // During a fight both sides and their live participants come from the director.
            // Otherwise the first picked seed is compared with the chosen rival.
            if (_mode == Mode.Fight && _rig != null)
            {
                BattleDirector d = _rig.Dir;
                a = d.E[0]; b = d.E[1];
                if (d.St != null) { pa = d.St.Participants[0]; pb = d.St.Participants[1]; }
            }
            else { a = Ent(_pick.Seeds.Count > 0 ? _pick.Seeds[0] : null); b = _rivalE; }
            // If either side is missing the overlay closes itself instead of drawing half a
            // comparison.
            if (a == null || b == null) { _compare = false; return; }

            Fill(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.55f));
            float cw = land ? Mathf.Min(w, 560f * s) : w;
            // The card height is capped at 360 px scaled and always leaves a 12 px scaled margin
            // inside the free area.
            float ch = Mathf.Min(bottom - top - 12f * s, 360f * s);
            Rect card = new Rect(x + (w - cw) * 0.5f, top + (bottom - top - ch) * 0.5f, cw, ch);
            card = UiLayout.Place(UiSchema.ArenaCompare, card, UiAnchor.Center);
            UIKit.DrawPanel(card, A(P.Surface, 0.97f), P.Teal, UiSchema.ArenaCompare, 14f, 2.5f, 8f, 3f);
            HudRect(new Rect(0f, 0f, Screen.width, Screen.height));

            // CompareWords is called only when the pair differs from _cmpA/_cmpB.
            if (_cmpA != a || _cmpB != b) CompareWords(a, b);
            Color ca = ArchiveTheme.Rarity(a.Rarity), cb = ArchiveTheme.Rarity(b.Rarity);
            float halfW = card.width * 0.5f - 14f * s;
            FitLabel(new Rect(card.x + 12f * s, card.y + 8f * s, halfW, 22f * s), _cmpNameA, _sMid, ca);
            FitLabel(new Rect(card.center.x + 2f * s, card.y + 8f * s, halfW, 22f * s), _cmpNameB, _sNameR, cb);
            Label(new Rect(card.x + 12f * s, card.y + 30f * s, halfW, 16f * s), _cmpSubA, _sTiny, P.Dim);
            Label(new Rect(card.center.x + 2f * s, card.y + 30f * s, halfW, 16f * s), _cmpSubB, _sTinyR, P.Dim);
            Label(new Rect(card.center.x - 20f * s, card.y + 16f * s, 40f * s, 20f * s), "VS", _sMidC, P.Red);

            float ly = card.y + 54f * s;
            // Row height is 24 px scaled, or less if six rows would not fit in the card height
            // minus 170 px scaled.
            float rowH = Mathf.Min(24f * s, (card.height - 170f * s) / 6f);
            int[] av = { a.Stats.Hp, a.Stats.Atk, a.Stats.Def, a.Stats.Spd, a.Stats.Int, a.Stats.Spr };
            int[] bv = { b.Stats.Hp, b.Stats.Atk, b.Stats.Def, b.Stats.Spd, b.Stats.Int, b.Stats.Spr };
            for (int i = 0; i < 6; i++)
            {
                float y = ly + i * rowH;
                // On a tie both sides get their highlight colour.
                Color aq = av[i] >= bv[i] ? P.Green : P.Dim;
                Color bq = bv[i] >= av[i] ? P.Red : P.Dim;
                float band = card.width * 0.5f - 76f * s;
                Rect ab = new Rect(card.center.x - 30f * s - band, y + rowH * 0.3f, band, rowH * 0.42f);
                Rect bb = new Rect(card.center.x + 30f * s, y + rowH * 0.3f, band, rowH * 0.42f);
                Fill(ab, new Color(0.03f, 0.05f, 0.09f, 0.95f));
                // Bar length is the stat over 255. For example, 128 fills about half, and the two
                // bars grow out from the middle.
                Fill(Part(ab, av[i] / 255f, true), aq);
                Fill(bb, new Color(0.03f, 0.05f, 0.09f, 0.95f));
                Fill(Part(bb, bv[i] / 255f, false), bq);
                Label(new Rect(card.center.x - 28f * s, y, 56f * s, rowH), STAT_LBL[i], _sTinyC, P.Ink);
                Label(new Rect(card.x + 10f * s, y, 36f * s, rowH), N(av[i]), _sTiny, aq);
                Label(new Rect(card.xMax - 46f * s, y, 36f * s, rowH), N(bv[i]), _sTinyR, bq);
            }
            ly += 6f * rowH + 8f * s;
            Label(new Rect(card.x + 12f * s, ly, halfW, 16f * s), _cmpResA, _sTiny, P.Green);
            Label(new Rect(card.center.x + 2f * s, ly, halfW, 16f * s), _cmpResB, _sTinyR, P.Green);
            ly += 16f * s;
            Label(new Rect(card.x + 12f * s, ly, halfW, 16f * s), _cmpWeakA, _sTiny, P.Red);
            Label(new Rect(card.center.x + 2f * s, ly, halfW, 16f * s), _cmpWeakB, _sTinyR, P.Red);
            ly += 18f * s;
            Label(new Rect(card.x + 12f * s, ly, halfW, 16f * s), _cmpPasA, _sTiny, P.Teal);
            Label(new Rect(card.center.x + 2f * s, ly, halfW, 16f * s), _cmpPasB, _sTinyR, P.Teal);
            ly += 18f * s;
            // HP and energy lines appear only in a fight that has a battle state.
            if (pa != null && pb != null)
            {
                Label(new Rect(card.x + 12f * s, ly, halfW, 16f * s), HpStr(0, pa.CurrentHp, pa.MaxHp) + "   " + EnStr(0, pa.Energy), _sTiny, P.Ink);
                Label(new Rect(card.center.x + 2f * s, ly, halfW, 16f * s), HpStr(1, pb.CurrentHp, pb.MaxHp) + "   " + EnStr(1, pb.Energy), _sTinyR, P.Ink);
            }
            Label(new Rect(card.x, card.yMax - 22f * s, card.width, 16f * s),
                  "green = stronger, red = the rival is stronger   -   tap to close", _sTinyC, A(P.Dim, 0.85f));
            // tapping anywhere closes it
            if (UIKit.Button(new Rect(0f, 0f, Screen.width, Screen.height), "", GUIStyle.none))
            {
                _compare = false;
                Sfx.Play("back", 1f);
            }
        }
    }
}

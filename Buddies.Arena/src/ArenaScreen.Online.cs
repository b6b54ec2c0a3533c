/*
 * Runs the online half of the arena lobby and the opening of a networked battle. The rival-kind
 * tiles set _rivalKind, and that value decides whether a duel is drawn from the Nexus, how the
 * hidden rival block is laid out and sized, and whether the defense and ladder controls appear.
 * The async handlers DrawDuel, SetDefense, LoadDefense, OpenLadder and ClaimLadder each hold a
 * busy flag while they await the Nexus. Each stops if the component was destroyed meanwhile, then
 * rebuilds the display strings that the drawing methods read. EngageRefereed works in a fixed
 * order: resolve any open battle, flush unsent settles, record a battle id, engage, check the
 * rival line, charge locally, start, fetch sheets when the rules ask for them, then StartFight; a
 * failure after the battle id is recorded hands the battle back through ResolveOpenBattle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Buddies.Arena.Kit;
using Buddies.Body;
using Buddies.Cards;
using Buddies.Core;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Data;
using Buddies.Habitat;
using Buddies.Net;
using Buddies.UI;
using Buddies.UI.Kit;
using Buddies.Scan;

namespace Buddies.Arena
{
    public sealed partial class ArenaScreen : MonoBehaviour
    {
        // ---------------------------------------------------------------- the online rival kinds
        /// <summary>The online rival kinds side by side - one tap picks, a second tap on duel redraws.</summary>
        void RivalKindsOnline(UnityEngine.Rect r, float s, Palette P)
        {
            r = UiLayout.Place(UiSchema.LobbyKindsOnline, r, UiAnchor.Fill);
            // Three equal tiles share the placed width with two gaps of 6*s, which is why 12*s is
            // subtracted. Example: a width of 312 with s at 1 gives w = 100, so the tiles start at
            // x, x+106 and x+212.
            float w = (r.width - 12f * s) / 3f;
            for (int i = 0; i < 3; i++)
            {
                UnityEngine.Rect c = new UnityEngine.Rect(r.x + i * (w + 6f * s), r.y, w, r.height);
                bool on = _rivalKind == OKINDS[i];
                UIKit.DrawPanel(c, on ? A(P.Gold, 0.22f) : P.Deep, on ? P.Gold : P.Border, UiSchema.LobbyKindsOnline, 10f, 2f, 0f, 2f);
                FitLabel(new UnityEngine.Rect(c.x + 3f * s, c.y, c.width - 6f * s, c.height), OKIND_LBL[i], _sMidC, on ? P.Ink : P.Dim);
                // The invisible button covers the whole tile and only acts when Guide allows the
                // lobby rival step; "on" is passed along so that a second tap on the kind already
                // picked can redraw a duel.
                if (UIKit.Button(c, "", GUIStyle.none) && Guide.Allows("arena.lobby.rival"))
                { KindTapped(OKINDS[i], on); Sfx.Play("toggle"); }
            }
        }

        void KindTapped(string kind, bool again)
        {
            // Offline taps do nothing, so _rivalKind only changes here while online.
            if (!Online) return;
            _rivalKind = kind;
            // A one-card kind cannot stay in any mode other than single or blitz, so the mode is
            // forced to single. The banner label is looked up by the kind's index in OKINDS, which
            // relies on OKIND_LBL listing its labels in the same order.
            if (OneCardKind(kind) && _def.Key != "single" && _def.Key != "blitz")
            {
                SetMode("single");
                Banner(OKIND_LBL[Array.IndexOf(OKINDS, kind)] + " IS ONE CARD EACH - SINGLE (OR BLITZ)");
            }
            // A duel is drawn on a repeat tap of the duel tile, or when no ready duel exists; a
            // first tap that finds a ready duel keeps it.
            if (kind == KDuel && (again || !DuelReady)) DrawDuel();
            ScoutRival();
        }

        /// <summary>The mode changed while online - a one-card kind falls back to daily, a duel draws.</summary>
        void OnlineModeChanged()
        {
            // This mirrors KindTapped the other way round: there the mode yields to the kind, but
            // here the mode has already changed, so the rival kind yields and falls back to daily.
            if (OneCardKind(_rivalKind) && _def.Key != "single" && _def.Key != "blitz")
            {
                _rivalKind = "daily";
                Banner("LIVE AND SPEC ARE ONE CARD EACH - THE RIVAL IS DAILY AGAIN");
            }
            // The _duelBusy check keeps a mode change from starting a second draw while one is
            // still awaiting the Nexus.
            if (_rivalKind == KDuel && !DuelReady && !_duelBusy) DrawDuel();
        }

        /// <summary>Draw an operator's defense to duel, for the current mode.</summary>
        async void DrawDuel()
        {
            // When the Nexus is not ready, the shown reason comes from Nexus.Banner, or a fixed
            // line when that is null. When a draw is merely busy, the method returns silently and
            // the running draw finishes.
            if (_duelBusy || !Nexus.Ready)
            { if (!Nexus.Ready) _duelWhy = Nexus.Banner ?? "THE NEXUS IS NOT CONNECTED"; return; }
            if (_def.Survival)
            {
                _duelWhy = "A DUEL IS NOT FOUGHT IN SURVIVAL";
                _duel = null;
                return;
            }
            _duelBusy = true; _duelWhy = "DRAWING AN OPERATOR...";
            try
            {
                var ticket = await Nexus.DuelDraw(_def.Key);
                // Unity's overloaded equality makes this true once the component is destroyed
                // during the await; the finally block still runs and releases _duelBusy.
                if (this == null) return;
                if (ticket.Ok)
                {
                    _duel = ticket; _duelWhy = "";
                    Sfx.Play("reveal");
                    return;
                }
                _duel = null;
                // An empty Why from the server falls back to a fixed line, and both cases are
                // upper-cased for the plate.
                _duelWhy = (ticket.Why.Length > 0 ? Words.Shown(ticket.Why) : "NO OPERATOR TO DUEL").ToUpperInvariant();
            }
            catch (NexusException e) { if (this != null) { _duel = null; _duelWhy = e.Say(); } }
            finally
            {
                _duelBusy = false;
                // Whatever the outcome, _recs is cleared and ScoutRival runs again, so the rival
                // side follows the new draw or its absence.
                if (this != null) { _recs.Clear(); ScoutRival(); }
            }
        }

        /// <summary>
        /// Returns the same height that RivalHiddenBlock advances by, so the two must change
        /// together. Example: a ready duel with cardH 200, Cap 3 and s at 1 needs 200+48+20 = 268;
        /// a curator kind with a non-empty _defLine adds 40+16, giving 324.
        /// </summary>
        float HiddenNeed(float cardH, float s)
        {
            float need = _rivalKind == KDuel && DuelReady
                ? cardH + (_def.Cap > 1 ? 48f * s : 0f) + 20f * s
                : HiddenPlateH * s;
            if (CuratorKind(_rivalKind)) need += 40f * s + (_defLine.Length > 0 ? 16f * s : 0f);
            return need;
        }

        /// <summary>
        /// Draw the rival region by mode.
        /// duel shows the fetched operator, including the only team strip on this lobby path;
        /// online plates are named stakes; curator adds its own defense and ladder controls.
        /// </summary>
        void RivalHiddenBlock(UnityEngine.Rect r, float cardH, float s, Palette P)
        {
            // y tracks the bottom of what has been drawn so far, so the curator controls stack
            // under whichever branch ran.
            float y = r.y;
            if (_rivalKind == KDuel && DuelReady)
            {
                UnityEngine.Rect dr = UiLayout.Place(UiSchema.LobbyHidden,
                    new UnityEngine.Rect(r.x, y, r.width, cardH + (_def.Cap > 1 ? 48f * s : 0f) + 20f * s), UiAnchor.Fill);
                UnityEngine.Rect card = UiLayout.Place(UiSchema.LobbyRivalCard, new UnityEngine.Rect(dr.x, dr.y, dr.width, cardH), UiAnchor.Fill);
                FighterCard(card, _rivalSeed, _rivalE, _duelTitle, false, s, P);
                // Tapping the rival card sets _compare.
                if (UIKit.Button(card, "", GUIStyle.none)) { _compare = true; Sfx.Play("toggle"); }
                float lineY = card.yMax + 4f * s;
                // The team strip is drawn only when the mode fields more than one card; it takes
                // 44*s of height plus 4*s of spacing, which is the 48*s used in the heights.
                if (_def.Cap > 1)
                {
                    TeamStripLobby(new UnityEngine.Rect(dr.x, lineY, dr.width, 44f * s), s, P);
                    lineY += 48f * s;
                }
                FitLabel(new UnityEngine.Rect(dr.x, lineY, dr.width, 16f * s), _duelLine, _sTinyC, P.Gold);
                // This advance uses the same formula as HiddenNeed and the rect above.
                y += cardH + (_def.Cap > 1 ? 48f * s : 0f) + 20f * s;
            }
            else
            {
                UnityEngine.Rect plate = UiLayout.Place(UiSchema.LobbyHidden, new UnityEngine.Rect(r.x, y, r.width, HiddenPlateH * s), UiAnchor.Fill);
                // The random kind gets a border tinted from RivalInk; every other kind gets a gold
                // one.
                UIKit.DrawPanel(plate, A(P.Surface, 0.9f), _rivalKind == "random" ? A(RivalInk(P), 0.6f) : P.Gold,
                    UiSchema.LobbyHidden, 12f, 2f, 0f, 2f);
                string head, lineA, lineB;
                if (_rivalKind == "random")
                {
                    head = "A WANDERING RIVAL"; lineA = "YOU MEET IT WHEN YOU ENGAGE";
                    lineB = "online you meet whoever comes - no re-rolls";
                }
                else if (_rivalKind == KDuel)
                {
                    // The middle line prefers the busy message, then the last failure reason in
                    // _duelWhy, then the prompt to tap.
                    head = "AN OPERATOR'S DEFENSE"; lineA = _duelBusy ? "DRAWING AN OPERATOR..." : _duelWhy.Length > 0 ? _duelWhy : "TAP DUEL TO DRAW ONE";
                    lineB = "their buddies fight on their own - lose, and they win your bet";
                }
                else if (_rivalKind == KLive)
                {
                    head = "LIVE - OPERATOR AGAINST OPERATOR"; lineA = "ONE BUDDY EACH - 30 SECONDS A MOVE";
                    lineB = "the winner takes both bets";
                }
                else
                {
                    head = "SPEC - BET AND WATCH"; lineA = "YOUR LEAD AGAINST AN OPERATOR'S - BOTH FIGHT ON THEIR OWN";
                    lineB = "the winner takes both bets - sit back and watch";
                }
                float ty = plate.y + 6f * s;
                FitLabel(new UnityEngine.Rect(plate.x + 8f * s, ty, plate.width - 16f * s, 22f * s), head, _sBigC, P.Ink);
                ty += 22f * s;
                FitLabel(new UnityEngine.Rect(plate.x + 8f * s, ty, plate.width - 16f * s, 18f * s), lineA, _sMidC, P.Gold);
                ty += 20f * s;
                FitLabel(new UnityEngine.Rect(plate.x + 8f * s, ty, plate.width - 16f * s, 14f * s), lineB, _sTinyC, P.Dim);
                // The plate is tappable only for the duel kind, only while no draw is running, and
                // only when Guide allows it.
                if (_rivalKind == KDuel && !_duelBusy && UIKit.Button(plate, "", GUIStyle.none) && Guide.Allows("arena.lobby.rival"))
                { DrawDuel(); Sfx.Play("toggle"); }                                                       // draw / redraw
                y += HiddenPlateH * s;
            }
            // The curator controls follow either branch: a 6*s gap, the defense line when it has
            // text, then two half-width buttons split by an 8*s gap.
            if (CuratorKind(_rivalKind))
            {
                y += 6f * s;
                if (_defLine.Length > 0)
                {
                    FitLabel(new UnityEngine.Rect(r.x, y, r.width, 14f * s), _defLine, _sTinyC, P.Dim);
                    y += 16f * s;
                }
                float half = (r.width - 8f * s) / 2f;
                UnityEngine.Rect rl = UiLayout.Place(UiSchema.LobbyLadderKey, new UnityEngine.Rect(r.x, y, half, 34f * s), UiAnchor.Fill);
                if (UIKit.FitButton(rl, "LADDER", UIKit.Btn)) { OpenLadder(); Sfx.Play("toggle"); }
                UnityEngine.Rect rd = UiLayout.Place(UiSchema.LobbyDefenseKey, new UnityEngine.Rect(r.x + half + 8f * s, y, half, 34f * s), UiAnchor.Fill);
                // The button shows "..." while _defBusy is set; SetDefense itself also ignores
                // taps in that state.
                if (UIKit.FitButton(rd, _defBusy ? "..." : "SET AS DEFENSE", UIKit.Btn)) SetDefense();
            }
        }

        /// <summary>The operator's defense, as this lobby words it.</summary>
        void DuelWords()
        {
            // Both strings are cleared so that an earlier operator's name and record do not linger
            // once the duel is gone.
            if (!DuelReady)
            {
                _duelTitle = _duelLine = "";
                return;
            }
            // An empty name falls back to a generic one before the possessive is added.
            _duelTitle = (_duel.Name.Length > 0 ? Words.Shown(_duel.Name) : "AN OPERATOR") + "'S DEFENSE";
            var d = Doctrines.Of(_duel.Doctrine);
            // The doctrine part is left out when Doctrines.Of returns null for the duel's
            // doctrine.
            _duelLine = "HELD " + N(_duel.Wins) + "   FELL " + N(_duel.Losses)
                + (d != null ? "   DOCTRINE " + d.Name : "") + "   (TAP DUEL TO REDRAW)";
        }

        /// <summary>Their team in miniature under their lead - only `duel` ever has a second card.</summary>
        void TeamStripLobby(UnityEngine.Rect r, float s, Palette P)
        {
            // Each mini card is the smaller of 44*s and an even share of the row for _def.Cap
            // cells with 4*s gaps. Example: width 200, Cap 3 and s at 1 gives (200-8)/3 = 64, so
            // 44 is used. The loop itself walks _rivalTeam.Count, not Cap.
            float w = Mathf.Min(44f * s, (r.width - (_def.Cap - 1) * 4 * s) / _def.Cap);
            for (int i = 0; i < _rivalTeam.Count; i++)
            {
                UnityEngine.Rect c = UiLayout.Place(UiSchema.LobbyMini, new UnityEngine.Rect(r.x + i * (w + 4f * s), r.y, w, 44f * s), UiAnchor.Fill);
                var e = Ent(_rivalTeam[i]);
                // The lead card at index 0 gets a full-strength rarity border and a thicker line
                // than the rest.
                UIKit.DrawPanel(c, A(P.Deep, 0.9f), A(ArchiveTheme.Rarity(e.Rarity), i == 0 ? 1f : 0.6f), UiSchema.LobbyMini, 6f, i == 0 ? 2f : 1f, 0f, 0f);
                var still = _stills != null ? _stills.Get(_rivalTeam[i]) : null;
                // The still is drawn only on Repaint events and is skipped when _stills is missing
                // or has nothing for that seed.
                if (still != null && Event.current.type == EventType.Repaint)
                    GUI.DrawTexture(new UnityEngine.Rect(c.x + 2f * s, c.y + 2f * s, c.width - 4f * s, c.height - 4f * s), still, ScaleMode.ScaleToFit);
            }
        }

        // --------------- THE ARENA SHELF: defense + ladder ---------

        /// <summary>Field up to eight buddies from the deck as this operator's defense on the Nexus.</summary>
        async void SetDefense()
        {
            if (_defBusy || !Nexus.Ready) return;
            // Only deck entries that have a row in _rowById are fielded, in deck order, and at
            // most the first eight of them.
            var seeds = _deck.Where(s => _rowById.ContainsKey(s)).Take(8).ToList();
            if (seeds.Count == 0)
            {
                Banner("PUT BUDDIES IN YOUR DECK FIRST");
                Sfx.Play("error");
                return;
            }
            // A doctrine that is not unlocked is sent as an empty string.
            string doct = DoctrineUnlocked(_doctrine) ? _doctrine : "";
            _defBusy = true;
            try
            {
                // _defense is replaced by the server's answer, and the banner counts that answer's
                // seeds rather than the list that was sent.
                _defense = await Nexus.DefenseSet(seeds, doct);
                if (this == null) return;
                DefenseLine();
                var d = Doctrines.Of(_defense.Doctrine);
                // Example: one seed reads "1 BUDDY", while any other count reads "BUDDIES"; the
                // doctrine name is empty when Doctrines.Of returns null.
                Banner("DEFENSE SET: " + N(_defense.Seeds.Count) + (_defense.Seeds.Count == 1 ? " BUDDY" : " BUDDIES")
                    + (_defense.Doctrine.Length > 0 ? " + " + (d != null ? d.Name : "") : ""));
                Sfx.Play("confirm");
            }
            catch (NexusException e) { if (this != null) { Banner(e.Say()); Sfx.Play("error"); } }
            finally { _defBusy = false; }
        }

        /// <summary>Read the fielded defense and its record from the server.</summary>
        async void LoadDefense()
        {
            // Shares _defBusy with SetDefense so a load and a set never overlap. A failure is only
            // logged, leaving _defense and _defLine as they were.
            if (_defBusy || !Nexus.Ready) return;
            _defBusy = true;
            try
            {
                _defense = await Nexus.DefenseGet();
                if (this == null) return;
                DefenseLine();
            }
            catch (NexusException e) { Debug.LogWarning("[ARENA] defense: " + e.Message); }
            finally { _defBusy = false; }
        }

        void DefenseLine()
        {
            // With no defense or no seeds, the line explains that nobody can duel this operator.
            if (_defense == null || _defense.Seeds.Count == 0)
            { _defLine = "NO DEFENSE SET - operators cannot duel you"; return; }
            int n = _defense.Seeds.Count;
            // The bits part is added only when the defense has earned a positive amount.
            _defLine = "YOUR DEFENSE: " + N(n) + " CARDS   HELD " + N(_defense.Wins) + "   FELL " + N(_defense.Losses)
                + (_defense.Bits > 0 ? "   +" + N(_defense.Bits) + " BITS" : "");
        }

        /// <summary>
        /// The week's standings over the screen, read when it is asked for. Claiming is the
        /// one thing offered while it is open.
        /// </summary>
        async void OpenLadder()
        {
            // The sheet opens before the checks, so the status line can show why nothing loaded
            // when offline or while a read is already running.
            _ladderSheet = true;
            if (_ladderBusy || !Nexus.Ready)
            { if (!Nexus.Ready) _ladderWhy = Nexus.Banner ?? "THE NEXUS IS NOT CONNECTED"; return; }
            _ladderBusy = true; _ladderWhy = "READING THE LADDER...";
            try
            {
                var info = await Nexus.LadderWeek();
                if (this == null) return;
                _ladder = info; _ladderWhy = "";
                LadderRows();
            }
            catch (NexusException e) { if (this != null) _ladderWhy = e.Say(); }
            finally { _ladderBusy = false; }
        }

        void LadderRows()
        {
            // Both lists are cleared and then filled in step, so _ladderMe[i] flags the same row
            // as _ladderRows[i]; DrawLadderSheet indexes both by i.
            _ladderRows.Clear(); _ladderMe.Clear();
            var info = _ladder; if (info == null) return;
            // The header joins every value in info.Pays with slashes after the week label.
            _ladderHead = "THE WEEK OF " + info.Week + "  -  THE TOP 5 ARE PAID "
                + string.Join(" / ", info.Pays.Select(p => N(p)).ToArray());
            foreach (var row in info.Rows)
            {
                // The rank is padded to two characters so single-digit ranks line up with
                // double-digit ones.
                _ladderRows.Add(N(row.Rank).PadLeft(2) + "   "
                    + (row.Name.Length > 0 ? Words.Shown(row.Name) : "AN OPERATOR")
                    + "   " + N(row.Wins) + " W / " + N(row.Bouts) + "   +" + N(row.Bits));
                _ladderMe.Add(row.Me);
            }
            _ladderMine = info.Mine != null
                ? "YOU: #" + N(info.Mine.Rank) + "   " + N(info.Mine.Wins) + " WINS IN " + N(info.Mine.Bouts) + " BOUTS"
                : "YOU HAVE NOT MET AN OPERATOR THIS WEEK";
            // The claim string stays empty when there is nothing to claim, and DrawLadderSheet
            // shows the claim button only when it has text.
            _ladderClaim = info.ClaimAmount > 0
                ? "LAST WEEK #" + N(info.ClaimRank) + " - CLAIM " + N(info.ClaimAmount)
                : "";
        }

        /// <summary>Claim last week's ladder once, and mirror whatever was minted.</summary>
        async void ClaimLadder()
        {
            if (_ladderBusy || !Nexus.Ready) return;
            _ladderBusy = true;
            // The jackpot origin is captured before the await and later handed to Jackpot.Burst.
            var from = Jackpot.Here();
            try
            {
                var a = await Nexus.LadderClaim();
                if (this == null) return;
                if (a.Paid > 0)
                {
                    // The store is brought to the balance the server reports before the banner and
                    // burst.
                    MirrorTo(a.Bits, "ladder week " + a.Week);
                    Banner("THE LADDER PAYS " + N(a.Paid) + " (#" + N(a.Rank) + ")");
                    // The burst gets the paid amount and the remaining balance, clamped at zero.
                    // Example: Paid 300 with Bits 1000 passes 300 and 700.
                    Jackpot.Burst(from, a.Paid, Mathf.Max(0, a.Bits - a.Paid), 2);
                }
                else Banner(a.Already ? "ALREADY CLAIMED" : "NOTHING TO CLAIM");
                // Whatever the server answered, the local claim amount drops to 0 and the rows are
                // rebuilt, so the claim button disappears.
                if (_ladder != null) { _ladder.ClaimAmount = 0; LadderRows(); }
            }
            catch (NexusException e) { if (this != null) Banner(e.Say()); }
            finally { _ladderBusy = false; }
        }

        void DrawLadderSheet(float x, float w, float top, float bottom, float s, Palette P, bool land)
        {
            // Dims the whole screen behind the sheet.
            Fill(new UnityEngine.Rect(0, 0, Screen.width, Screen.height), new UnityEngine.Color(0f, 0f, 0f, 0.55f));
            // When land is true the panel is capped at 560*s and centred in the given width;
            // otherwise it takes the full width.
            float pw = land ? Mathf.Min(w, 560f * s) : w;
            UnityEngine.Rect panel = UiLayout.Place(UiSchema.LobbyLadder, new UnityEngine.Rect(x + (w - pw) * 0.5f, top + 10f * s, pw, bottom - top - 20f * s), UiAnchor.Center);
            UIKit.DrawPanel(panel, A(P.Surface, 0.97f), P.Gold, UiSchema.LobbyLadder, 14f, 2.5f, 10f, 3f);
            HudRect(new UnityEngine.Rect(0, 0, Screen.width, Screen.height));
            Label(new UnityEngine.Rect(panel.x, panel.y + 10f * s, panel.width, ZoneHead * s), "THE LADDER", _sBigC, P.Gold);
            float y = panel.y + 40f * s;
            // The status text shows while a read runs or after it fails; "..." shows when there is
            // neither a ladder nor a reason.
            if (_ladderWhy.Length > 0 || _ladder == null)
            {
                Label(new UnityEngine.Rect(panel.x + 12f * s, y, panel.width - 24f * s, 20f * s), _ladderWhy.Length > 0 ? _ladderWhy : "...", _sMidC, P.Dim);
            }
            else
            {
                FitLabel(new UnityEngine.Rect(panel.x + 12f * s, y, panel.width - 24f * s, 16f * s), _ladderHead, _sTinyC, P.Dim);
                y += 20f * s;
                float rowH = 20f * s;
                // Rows stop where their bottom would cross this floor, so a long ladder is cut
                // short rather than overlapping the lines below.
                float floor = panel.yMax - 110f * s;                           // room for mine + claim + close
                if (_ladderRows.Count == 0) { Label(new UnityEngine.Rect(panel.x, y, panel.width, 20f * s), "NO BOUTS YET THIS WEEK", _sMidC, P.Dim); y += 22f * s; }
                for (int i = 0; i < _ladderRows.Count && y + rowH <= floor; i++, y += rowH + 2f * s)
                {
                    UnityEngine.Rect row = new UnityEngine.Rect(panel.x + 14f * s, y, panel.width - 28f * s, rowH);
                    // The operator's own row gets a gold panel behind its text.
                    if (_ladderMe[i])
                    {
                        row = UiLayout.Place(UiSchema.LobbyLadderMe, row, UiAnchor.Fill);
                        UIKit.DrawPanel(row, A(P.Gold, 0.18f), P.Gold, UiSchema.LobbyLadderMe, 6f, 1.5f, 0f, 0f);
                    }
                    // The first five rows are drawn in gold, the rest in ink.
                    FitLabel(new UnityEngine.Rect(row.x + 6f * s, row.y, row.width - 12f * s, row.height), _ladderRows[i], _sMid, i < 5 ? P.Gold : P.Ink);
                }
                FitLabel(new UnityEngine.Rect(panel.x + 12f * s, panel.yMax - 104f * s, panel.width - 24f * s, 18f * s), _ladderMine, _sMidC, P.Ink);
                if (_ladderClaim.Length > 0 && UIKit.Button(new UnityEngine.Rect(panel.x + 14f * s, panel.yMax - 80f * s, panel.width - 28f * s, LiveTurnSec * s),
                    _ladderBusy ? "..." : _ladderClaim, UIKit.BtnPri)) { Sfx.Play("confirm"); ClaimLadder(); }
            }
            // CLOSE is drawn in every state, including while loading and after an error, so the
            // sheet can always be dismissed.
            if (UIKit.Button(new UnityEngine.Rect(panel.x + 14f * s, panel.yMax - 44f * s, panel.width - 28f * s, 34f * s), "CLOSE", UIKit.Btn))
            { _ladderSheet = false; Sfx.Play("back"); }
        }

        // ---------------------------------------------------------------- the networked battle
        /// <summary>
        /// Mirror the balance the Nexus reports into this operator's store, so both call it
        /// the same number.
        /// </summary>
        void MirrorTo(int bits, string why)
        {
            // A negative balance is ignored, and nothing is mirrored while offline.
            if (bits < 0 || !Online) return;
            int have = _store.Bits;
            // Only a difference is mirrored, with Paid as the delta. Example: a store holding 500
            // and a server reporting 800 records Paid 300 with Balance 800.
            if (bits != have) _store.MirrorPaid(new ServerPaid { Paid = bits - have, Balance = bits }, why);
        }

        async void EngageRefereed(string stim, List<RestSet> rests, long now)
        {
            // A duel needs a drawn operator - say so, and draw one if none is on its way.
            if (_rivalKind == KDuel && !DuelReady)
            {
                Banner(_duelBusy ? "DRAWING AN OPERATOR - ONE MOMENT" : "DRAW AN OPERATOR FIRST (TAP DUEL)");
                Sfx.Play("error");
                if (!_duelBusy) DrawDuel();
                return;
            }
            // The local store's own checks run before any network call.
            var refusal = _store.CanEngage(stim, rests, now);
            if (refusal != null) { EngageRefused(refusal); return; }
            // The first picked slot must be the operator's own buddy: an empty pick, or an ally in
            // slot 0, is refused.
            if (_pick.Seeds.Count == 0 || (_pick.Ally.Count > 0 && _pick.Ally[0]))
            { Banner("AN ONLINE BATTLE NEEDS ONE OF YOUR OWN BUDDIES"); return; }
            // The ante is clamped to 12000 before it is put into the request.
            if (_ante > 12000) _ante = 12000;

            var allies = new List<int>();
            for (int i = 0; i < _pick.Ally.Count; i++) if (_pick.Ally[i]) allies.Add(i);
            string doct = DoctrineUnlocked(_doctrine) ? _doctrine : "";
            string kind = _rivalKind;
            // Only a duel carries a ticket; every other kind sends 0.
            long ticket = kind == KDuel ? _duel.Ticket : 0L;

            var engageAsk = new EngageArgs
            {
                Mode = _def.Key, Ante = _ante, Team = new List<string>(_pick.Seeds),
                Allies = allies, Kind = kind, Day = DateTime.Now, Doct = doct, Stim = stim, Ticket = ticket,
            };
            string battleId = null;
            // _nexusBusy and _engVer are held for the whole exchange, and the finally block resets
            // them on every exit path.
            _nexusBusy = true;                  // the button is held until the Nexus answers
            _engS = "ENGAGING...";
            _engVer = -2;
            try
            {
                // One unfinished battle at a time: the one left open is resolved first.
                if (!await ResolveOpenBattle(true))
                {
                    if (this != null) { Banner("AN EARLIER BATTLE IS STILL OPEN - THE NEXUS MUST ANSWER FIRST"); Sfx.Play("error"); }
                    return;
                }
                // FlushSettles returns how many settles are still unsent, and any count above zero
                // blocks the new battle.
                int unsent = await Nexus.FlushSettles();
                if (this == null) return;
                if (unsent > 0)
                {
                    Banner("A FINISHED BATTLE HAS NOT REACHED THE NEXUS - ENGAGE AGAIN WHEN IT ANSWERS");
                    Sfx.Play("error");
                    return;
                }
                // The id is "A" followed by NowMs() in hex; for example, 255 would give "Aff".
                battleId = "A" + Convert.ToString(NowMs(), 16);
                // Recorded before the engage request, so an interruption during the engage still
                // leaves an open battle for ResolveOpenBattle to settle next time.
                _store.SetOpenBattle(battleId, kind);                                   // recorded before the escrow goes out
                var engaged = await EngageAsk(battleId, engageAsk);
                if (this == null) return;
                // The server already held this id and its status is something other than open, so
                // the local record is dropped and the balance mirrored without fighting.
                if (engaged.Already && engaged.Status.Length > 0 && engaged.Status != "open")
                {
                    // The server already held this battle, and it was over: not fought.
                    Debug.LogWarning("[ARENA] engage " + battleId + ": the server holds this battle already " + engaged.Status + " -- not fought");
                    _store.ClearOpenBattle(battleId);
                    MirrorTo(engaged.Bits, "arena engage (already " + engaged.Status + ")");
                    Banner("THAT BATTLE IS ALREADY OVER - ENGAGE AGAIN");
                    return;
                }
                // The rival line must hold one card in survival and _def.Cap cards otherwise; any
                // other count hands the battle back.
                if (engaged.Rival.Count != (_def.Survival ? 1 : _def.Cap))
                { Debug.LogError("[ARENA] engage " + battleId + ": the server's rival line has " + engaged.Rival.Count + " cards (the mode fields " + _def.Cap + ") -- returning the battle");
                  await ResolveOpenBattle(false); return; }

                _rivalTeam.Clear();
                _rivalTeam.AddRange(engaged.Rival);
                _rivalSeed = _rivalTeam[0];
                _rivalE = Ent(_rivalSeed);
                _rivalDoct = engaged.RivalDoctrine;
                _whoRival = (kind == KDuel ? "DUEL  " : kind == "mirror" ? "MIRROR  " : "RIVAL  ") + (_rivalE.Rarity ?? "").ToUpperInvariant();

                // The local charge is -_ante, or 0 when the server already held the battle, with
                // the balance taken from the server. A non-null return is a refusal, and the
                // battle is then handed back.
                string why = _store.EngageArena(_ante, stim, rests, now,
                    new Buddies.Data.ServerPaid { Paid = engaged.Already ? 0 : -_ante, Balance = engaged.Bits, Already = engaged.Already });
                if (why != null)
                {
                    Debug.LogWarning("[ARENA] engage " + battleId + ": the local part refused (" + why + ") after the escrow -- returning the battle");
                    await ResolveOpenBattle(false);
                    if (this != null) EngageRefused(why);
                    return;
                }

                // A drawn duel is used up once it is engaged, so DuelWords clears its text.
                if (kind == KDuel) { _duel = null; DuelWords(); }   // consumed - the next duel is a new draw

                BattleStartAnswer started;
                // A start failure is caught here so its reason can be shown before the battle is
                // handed back.
                try { started = await StartAsk(battleId); }
                catch (NexusException e)
                {
                    if (this == null) return;
                    Debug.LogWarning("[ARENA] start " + battleId + ": " + e.Kind + " " + e.Message + " -- returning the battle");
                    Banner(e.Say());
                    Sfx.Play("error");
                    await ResolveOpenBattle(false);
                    return;
                }
                if (this == null) return;

                // When started.Rules is 46 or higher, the rival team's sheets must be fetched
                // first, and a failed fetch hands the battle back.
                if (started.Rules >= 46 && !await FetchSheets(_rivalTeam))
                {
                    if (this == null) return;
                    Banner("THE NEXUS COULD NOT SEND THE RIVAL'S SHEET - THE BATTLE WAS RETURNED");
                    Sfx.Play("error");
                    await ResolveOpenBattle(false);
                    return;
                }
                if (this == null) return;

                // The fight gets the battle id, the rest count, the start key and the rule set
                // chosen from started.Rules.
                StartFight(stim, battleId, rests.Count, started.Key, ReplayPlan.RulesOf(started.Rules));
            }
            catch (NexusException e)
            {
                if (this == null) return;
                // brokeNow is true only for a refusal whose message contains "insufficient",
                // ignoring case.
                bool brokeNow = e.Kind == NexusFail.Refused &&
                    !(e.Message.IndexOf("insufficient", StringComparison.OrdinalIgnoreCase) < 0);
                Banner(brokeNow ? "NOT ENOUGH BITS FOR THAT WAGER" : e.Say());
                Sfx.Play("error");
                // A refused duel loses its draw, so it is cleared.
                if (e.Kind == NexusFail.Refused && kind == KDuel) { _duel = null; DuelWords(); }   // the draw is gone
                // A null battleId means the failure came before an id was recorded, so there is
                // nothing to hand back. A refusal only clears the local open battle, while any
                // other failure resolves it with the server.
                if (battleId != null)
                {
                    if (e.Kind == NexusFail.Refused) { _store.ClearOpenBattle(battleId); return; }
                    await ResolveOpenBattle(false);
                }
            }
            finally { _nexusBusy = false; _engVer = -1; }
        }

        /// <summary>
        /// Is the Nexus's question still unanswered? Only lost contact and a missing answer
        /// are worth a second ask; any other failure is the server's answer.
        /// </summary>
        static bool Unanswered(NexusException e) { return e.Kind == NexusFail.Offline; }

        /// <summary>Engage, asked once more if no answer came.</summary>
        async Task<Engage2Answer> EngageAsk(string bid, EngageArgs q)
        {
            // Only an Offline failure is retried, once, after 800 ms and with the same battle id,
            // so the server can answer Already if the first ask did arrive. Other failures, and a
            // second failure, go to the caller.
            try { return await Nexus.Engage2(bid, q.Mode, q.Ante, q.Team, q.Allies, q.Kind, q.Day, q.Doct, q.Stim, q.Ticket); }
            catch (NexusException e) when (Unanswered(e))
            {
                Debug.LogWarning("[ARENA] engage " + bid + ": no answer (" + e.Kind + ": " + e.Message + ") -- asking again");
                await Task.Delay(800);
                return await Nexus.Engage2(bid, q.Mode, q.Ante, q.Team, q.Allies, q.Kind, q.Day, q.Doct, q.Stim, q.Ticket);
            }
        }

        /// <summary>Start, asked once more if no answer came.</summary>
        async Task<BattleStartAnswer> StartAsk(string bid)
        {
            // Same single retry as EngageAsk, after 800 ms and with the same battle id, for the
            // start request.
            try { return await Nexus.BattleStart(bid); }
            catch (NexusException e) when (Unanswered(e))
            {
                Debug.LogWarning("[ARENA] start " + bid + ": no answer (" + e.Kind + ": " + e.Message + ") -- asking again");
                await Task.Delay(800);
                return await Nexus.BattleStart(bid);
            }
        }

        // One resolve of the open battle at a time - a call while one runs shares its answer.
        Task<bool> ResolveOpenBattle(bool leftover)
        {
            // A new run starts only when none exists or the last one has finished. A caller
            // arriving during a run shares that run's task, and the leftover flag it passed is
            // ignored.
            if (_resolving == null || _resolving.IsCompleted) _resolving = ResolveRun(leftover);
            return _resolving;
        }
    }
}

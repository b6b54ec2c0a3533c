/*
 * Draws the arena's IMGUI pieces on each GUI pass: the end-of-battle result card with its counting
 * payout, record row, unlock chip and action buttons; the round blocks with win pips; the team
 * squares; and the tag chip that opens the bench. ResultWords turns the battle row and mode
 * definition into the card's title and score line, and HS caches the short formatted strings the
 * other draws reuse. Pieces that should swallow touches register their rects through HudRect
 * during the Repaint event. HudRectsSwap promotes that list once per repaint, and InHud tests
 * screen positions against the promoted list. SheetOpen gathers the flags under which an overlay
 * covers the fight.
 */
using System.Collections.Generic;
using Buddies.Arena.Director;
using Buddies.Arena.Kit;
using Buddies.Body;
using Buddies.Habitat;
using Buddies.Net;
using Buddies.Data;
using Buddies.Scan;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.Arena
{
    /// <summary>The arena's IMGUI screen: the HUD blocks, the team strips, the tag chip and the result card.</summary>
    public sealed partial class ArenaScreen : MonoBehaviour
    {
        /// <summary>The compact result card: title, score line, payout and balance, notes, record and unlock, then the action row.</summary>
        void DrawResultCompact(float x, float w, float top, float bottom, float s, Palette P, bool land, bool forfeit, Color tc)
        {
            float room = bottom - top;
            float maxH = UiLayout.K(UiSchema.ArenaResultMaxHFrac) * room;
            // The card's height is first measured at full spacing; if that exceeds maxH, every
            // spacing term is halved. For example, with maxH 480 and a full-spacing need of 520, k
            // becomes 0.5 and need is measured again at that spacing.
            float k = ResultNeed(s, 1f) <= maxH ? 1f : 0.5f; // half spacing when the full card does not fit
            float need = ResultNeed(s, k);
            Rect card;
            // When land is set, the card sits at the right edge, is vertically centred and has its
            // height clipped to the room. Otherwise it spans the full width and stands on the
            // bottom edge at its full needed height, which is not clipped.
            if (land)
            {
                float h = Mathf.Min(room, need);
                float cw = ResultCardW(w, s);
                card = new Rect(x + w - cw, top + (room - h) * 0.5f, cw, h);
            }
            else card = new Rect(x, bottom - need, w, need);
            card = UiLayout.Place(UiSchema.ResultCard, card, land ? UiAnchor.MiddleRight : UiAnchor.BottomCenter);
            UIKit.DrawPanel(card, A(P.Surface, 0.95f), tc, UiSchema.ResultCard, 16f, 3f, 14f, 3f);
            // Registering the whole screen makes InHud report every touch as HUD-owned while this
            // card is up.
            HudRect(new Rect(0f, 0f, Screen.width, Screen.height)); // the result card owns every touch
            ResultCompactWords();
            float y = card.y + 8 * k * s;

            // The title pops in.
            float pop = Mathf.Clamp01(_resultT / 0.35f);
            // pop runs from 0 to 1 over 0.35 s, and the scale is 1 at both ends with an overshoot
            // in between. At pop 0.25 the scale is 1 + 0.25 * sin(pi/4) * 0.75, about 1.13.
            float sc = 1f + 0.25f * Mathf.Sin(pop * Mathf.PI) * (1f - pop);
            var title = new Rect(card.x, y, card.width, 36 * s);
            // ScaleAroundPivot changes GUI.matrix, so the matrix is saved here and restored after
            // the title; without that, every later draw would be scaled too.
            Matrix4x4 m = GUI.matrix;
            GUIUtility.ScaleAroundPivot(new Vector2(sc, sc), title.center);
            Label(title, _resTitle, _sHuge, tc);
            GUI.matrix = m;
            y += 36 * s;
            FitLabel(new Rect(card.x + 8 * s, y, card.width - 16 * s, 20 * s), _resLine, _sMidC, P.Ink);
            y += 20 * s + 4 * k * s;

            // The payout counts up; the balance sits beside it.
            int pay = _result.Payout;
            // The shown amount counts from 0 up to pay between _resultT 0.4 s and 1.3 s. For
            // example, pay 200 at _resultT 0.85 gives 200 * 0.5 = 100.
            int shown = Mathf.RoundToInt(pay * Mathf.Clamp01((_resultT - 0.4f) / 0.9f));
            bool paid = pay > 0;
            float half = card.width * 0.5f;
            float heroH = HeroH * s;
            Rect payR = UiLayout.Place(UiSchema.ResultPayout, new Rect(card.x + 10 * s, y, half - 14 * s, heroH), UiAnchor.TopLeft);
            UIKit.DrawPanel(payR, A(P.Deep, 0.95f), paid ? P.Gold : P.Border, UiSchema.ResultPayout, 12f, paid ? 2.5f : 2f, paid ? 10f : 0f, 2f);
            float icon = 30 * s;
            Icon(new Rect(payR.x + 10 * s, payR.center.y - icon * 0.5f, icon, icon), "bits", paid ? P.Gold : P.Dim);
            // The payout text is gold when something was paid, red when nothing was paid but an
            // ante was staked, and dim when neither applies.
            FitLabel(new Rect(payR.x + 16 * s + icon, payR.y, payR.width - 22 * s - icon, payR.height - 2 * s), PayStr(pay, shown, _result.Ante), _sHero,
                paid ? P.Gold : _result.Ante > 0 ? A(P.Red, 0.9f) : P.Dim);
            var balR = new Rect(card.x + half + 4 * s, y, half - 14 * s, heroH);
            UIKit.DrawPanel(balR, A(P.Deep, 0.9f), A(P.Gold, 0.4f), 12f, 1.5f, 0f, 2f);
            float balIcon = 20 * s;
            var balNum = new Rect(balR.x + 16 * s + balIcon, balR.y + 17 * s, balR.width - 24 * s - balIcon, heroH - 20 * s);
            PayoutJackpot(payR, balNum, pay);
            // A replay shows a stakes notice in place of the balance, because nothing changed
            // hands.
            if (_replaying)
            {
                Label(new Rect(balR.x + 6 * s, balR.y + 4 * s, balR.width - 12 * s, heroH - 6 * s), "A RECORDED BATTLE - NOTHING AT STAKE", _sDimC, P.Dim);
            }
            else
            {
                Label(new Rect(balR.x + 10 * s, balR.y + 3 * s, balR.width - 20 * s, 14 * s), "BALANCE", _sTiny, P.Dim);
                Icon(new Rect(balR.x + 10 * s, balNum.center.y - balIcon * 0.5f, balIcon, balIcon), "bits", P.Gold);
                // While Jackpot.Rolling is set, the balance text comes from RollBal and is gold;
                // otherwise it is the cached _rcBal.
                FitLabel(balNum, Jackpot.Rolling ? RollBal() : _rcBal, _sBal, Jackpot.Rolling ? P.Gold : P.Ink);
            }
            y += heroH + 4 * k * s;

            if (_resNotes.Count > 0)
            {
                // The joined note line is rebuilt only when the note set changes.
                if (_notesFor != _resNotes.Count || _notesLine == null)
                {
                    _notesFor = _resNotes.Count;
                    _notesLine = string.Join("   *   ", _resNotes.ToArray());
                }
                // During a replay the notes turn red when _replayVerdict is anything other than
                // "IDENTICAL".
                bool differs = _replaying && _replayVerdict != "IDENTICAL";
                FitLabel(new Rect(card.x + 10 * s, y, card.width - 20 * s, 16 * s), _notesLine, _sTinyC, differs ? P.Red : P.Gold);
                y += (16 + 3 * k) * s;
            }
            if (_recAfter != null)
            {
                bool levelUp = _rcLv1 > _rcLv0;
                float pulse = 0.6f + 0.4f * Mathf.Sin(_resultT * 6f);
                GUIStyle lvStyle = levelUp ? _sBigC : _sMidC;
                var row = new Rect(card.x + 8 * s, y, card.width - 16 * s, 22 * s);
                float recW = TextW(_sMidC, _rcRec);
                float lvW = TextW(lvStyle, _rcLv);
                // Each side of the row gets a share proportional to its text width, clamped to
                // 36–64% of the row. For example, with recW 120, lvW 60 and a row of 300, the
                // ratio is 0.667, which clamps to 0.64 and gives a split of 192.
                float split = row.width * Mathf.Clamp(recW / Mathf.Max(1f, recW + lvW), 0.36f, 0.64f);
                // Passing -1 as the level makes RecordWords leave the level out, because the level
                // text is drawn on the right side of the split.
                RecordWords(new Rect(row.x, y, split - 6 * s, row.height), -1, _recAfter.Wins, _recAfter.Losses, _recAfter.Draws, _recAfter.Streak, _sMidC, P, true);
                FitLabel(new Rect(row.x + split + 6 * s, y, row.width - split - 6 * s, row.height), _rcLv, lvStyle, levelUp ? A(P.Gold, pulse) : P.Dim);
                Fill(new Rect(row.x + split - 0.5f * s, y + 3 * s, 1f * s, row.height - 6 * s), A(P.Border, 0.7f));
                y += (22 + 4 * k) * s;
            }
            if (_unlocked != null)
            {
                float glow = 0.65f + 0.35f * Mathf.Sin(_resultT * 5f);
                Rect un = UiLayout.Place(UiSchema.ResultUnlocked, new Rect(card.x + 12 * s, y, card.width - 24 * s, 26 * s), UiAnchor.TopLeft);
                UIKit.DrawPanel(un, A(P.Deep, 0.95f), A(P.Gold, glow), UiSchema.ResultUnlocked, 9f, 2f, 6f, 0f);
                FitLabel(new Rect(un.x + 6 * s, un.y, un.width - 12 * s, un.height), _rcUnl, _sMidC, A(P.Gold, glow));
                y += (26 + 4 * k) * s;
            }

            // The action row.
            float btnY = card.yMax - (8 * k + 44) * s, btnH = 44 * s, pad = 8 * s, gap = 6 * s;
            // A replay offers only two buttons and returns before the lead and stake lines are
            // drawn.
            if (_replaying)
            {
                float bw2 = (card.width - 2 * pad - gap) / 2f;
                if (UIKit.FitButton(new Rect(card.x + pad, btnY, bw2, btnH), "WATCH AGAIN", UIKit.BtnPri)) { Sfx.Play("confirm", 1f); WatchAgain(); }
                if (UIKit.FitButton(new Rect(card.x + pad + bw2 + gap, btnY, bw2, btnH), "EXIT", UIKit.Btn)) { Sfx.Play("back", 1f); Leave(); }
                return;
            }
            // The lead is the first card of the player's team, and the rest check and rest time
            // are based on it.
            string lead = _plan.Team[Mine][0].Seed;
            bool resting = Resting(lead);
            bool curated = Online && CuratorKind(_rivalKind);
            // After a forfeit, a lead that is not resting gets an empty line instead of "READY".
            string leadLine = resting ? "YOUR LEAD RESTS " + RestText(RestLeft(lead)) : forfeit ? "" : "YOUR LEAD IS READY";
            // REMATCH stores this clamped value back into _ante, so the rematch uses it rather
            // than the raw _ante.
            int bet = ArenaEconomy.Clamp(_ante, BitsNow());
            // The card is split into four equal button columns: the width minus two pads and three
            // gaps, divided by four. For example, a card 400 wide at s 1 gives (400 - 16 - 18) / 4
            // = 91.5.
            float bw4 = (card.width - 2 * pad - 3 * gap) / 4f;
            if (curated)
            {
                FitLabel(new Rect(card.x + 8 * s, y, card.width - 16 * s, 16 * s), leadLine, _sTinyC, resting ? P.Red : P.Dim);
            }
            else
            {
                // The inset keeps the lead line off the first and last columns, so the bet chip
                // fits in the left column and the line stays centred over the middle two.
                float inset = pad + bw4 + gap;
                FitLabel(new Rect(card.x + inset, y, card.width - 2 * inset, 16 * s), leadLine, _sTinyC, resting ? P.Red : P.Dim);
                if (bet > 0) Label(new Rect(card.x + pad, y, bw4, 16 * s), HS(27, bet), _sTinyC, P.Gold);
            }
            // Curated online rivals get three buttons and no NEW RIVAL button; the stake chip is
            // not drawn for them either.
            if (curated)
            {
                float bw3 = (card.width - 2 * pad - 2 * gap) / 3f;
                if (UIKit.FitButton(new Rect(card.x + pad, btnY, bw3, btnH), "AGAIN", UIKit.BtnPri)) { Sfx.Play("confirm", 1f); Rematch(); }
                if (UIKit.FitButton(new Rect(card.x + pad + bw3 + gap, btnY, bw3, btnH), "LOBBY", UIKit.Btn)) { Sfx.Play("click", 1f); ToLobby(); }
                if (UIKit.FitButton(new Rect(card.x + pad + 2 * (bw3 + gap), btnY, bw3, btnH), "EXIT", UIKit.Btn)) { Sfx.Play("back", 1f); Leave(); }
                return;
            }
            // _ante takes the clamped bet before Rematch runs.
            if (UIKit.FitButton(new Rect(card.x + pad, btnY, bw4, btnH), "REMATCH", UIKit.BtnPri)) { Sfx.Play("confirm", 1f); _ante = bet; Rematch(); }
            if (UIKit.FitButton(new Rect(card.x + pad + (bw4 + gap), btnY, bw4, btnH), "NEW RIVAL", UIKit.Btn)) { Sfx.Play("click", 1f); NewRival(); }
            if (UIKit.FitButton(new Rect(card.x + pad + 2 * (bw4 + gap), btnY, bw4, btnH), "LOBBY", UIKit.Btn)) { Sfx.Play("click", 1f); ToLobby(); }
            if (UIKit.FitButton(new Rect(card.x + pad + 3 * (bw4 + gap), btnY, bw4, btnH), "EXIT", UIKit.Btn)) { Sfx.Play("back", 1f); Leave(); }
        }
        /// <summary>
        /// The method records which result the cached words belong to and clears the notes line so
        /// the card rebuilds it.
        /// </summary>
        void ResultWords()
        {
            _resFor = _result;
            _notesLine = null;
            BattleRow r = _result;
            string res = r.Result;
            bool won = res == "won", drew = res == "draw";
            ModeDef def = _plan.Def;
            // Elimination modes use their own label; the other modes pick a fixed word from the
            // match count or the mode key.
            string what = def.Elimination
                ? def.Label
                : def.Matches > 1 ? "TRIO" : def.Key == "squad" ? "SQUAD" : def.Key == "blitz" ? "BLITZ" : "MATCH";
            // A forfeit takes precedence over every mode. In survival, any result other than
            // "won", including a draw, gives "THE CHAIN WINS".
            if (res == "forfeit") _resTitle = "FORFEITED";
            else if (def.Survival) _resTitle = won ? "CASHED OUT" : "THE CHAIN WINS";
            else _resTitle = what + (won ? " WON" : drew ? " DRAWN" : " LOST");
            string foe = Words.Shown(BuddyName.Rival(r, "")).ToUpperInvariant();
            // The survival pay shown is the payout minus the ante, floored at 0. For example, a
            // payout of 150 with an ante of 50 shows "PAY 100".
            if (def.Survival) _resLine = "STREAK " + N(_plan.Streak) + (won ? "   PAY " + N(Mathf.Max(0, r.Payout - r.Ante)) : "");
            else if (def.Elimination) _resLine = "YOU " + N(_plan.Alive(0)) + " LEFT  -  " + N(_plan.Alive(1)) + "   vs " + foe;
            else if (def.Matches > 1) _resLine = "MATCHES " + N(_plan.MatchWins[0]) + "  -  " + N(_plan.MatchWins[1]) + "   vs " + foe;
            else _resLine = N(r.PWins) + "  -  " + N(r.RWins) + "   vs " + foe;
            // Say whose buddy gave up.
            BattleDirector d = _rig != null ? _rig.Dir : null;
            // yielded stays -1 when there is no director or the result is a forfeit, so no give-up
            // text is added in either case.
            int yielded = d != null && res != "forfeit" ? d.YieldedSide : -1;
            if (yielded == 0 || yielded == 1)
            {
                string who = yielded == Mine ? "YOUR BUDDY GAVE UP"
                                              : (d.E[yielded] != null ? BuddyName.Upper(d.E[yielded]) : foe) + " GAVE UP";
                // In plain match modes the give-up prefix replaces the "vs" part and keeps only
                // the score. The other modes keep the whole line after the prefix.
                _resLine = def.Elimination || def.Survival || def.Matches > 1 ? who + "   " + _resLine
                                                                              : who + "   " + N(r.PWins) + "  -  " + N(r.RWins);
            }
        }
        // Formatted HUD strings, cached by (kind, a, b, c); the cache stops growing at 1024 entries.
        string HS(int kind, int a, int b = 0, int c = 0)
        {
            // The key packs kind into the top bits and a, b and c into 16-bit fields, so only
            // their low 16 bits are used. For example, kind 2 with a 150 gives (2 << 48) | (150 <<
            // 32).
            long k = ((long)kind << 48) | ((long)(a & 0xFFFF) << 32) | ((long)(b & 0xFFFF) << 16) | (c & 0xFFFF);
            string s;
            if (_hs.TryGetValue(k, out s)) return s;
            switch (kind)
            {
                case 1: s = "FOE " + a; break;
                case 2: s = "PAY " + a; break;
                case 3: s = "CLASH " + a; break;
                case 4: s = "YOU " + a + "  :  " + b + " RIVAL"; break;
                case 5: s = "MATCH " + a + "/" + b + "  R" + c; break;
                case 6: s = "MATCHES " + a + " - " + b; break;
                case 7: s = "BENCH " + a; break;                     // tag chip: what is left to swap to
                case 8: s = "LV " + a; break;                        // level badge
                case 9: s = "STREAK " + a; break;
                // Kind 10 formats seconds as m:ss; for example, 125 becomes "2:05".
                case 10: s = (a / 60) + ":" + (a % 60).ToString("00"); break;
                case 13: s = "SAVED DECKS  " + a; break;
                case 14: s = "OVERCLOCK x" + a; break;
                case 15: s = "PLATING x" + a; break;
                case 16: s = "FOCUS x" + a; break;
                case 20: s = "FOE " + a + " DOWN"; break;
                case 21: s = "+" + a + " HP"; break;
                case 22: s = "PAY NOW  " + a; break;
                case 23: s = "CASH OUT  " + a; break;
                case 24: s = "WON " + a; break;                      // the result card's record words
                case 25: s = "LOST " + a; break;
                case 26: s = "DRAWN " + a; break;
                case 27: s = "BET " + a; break;                      // a stake chip
                case 28: s = "HEALTH " + a; break;
                // Kinds without a case fall back to the bare number in a.
                default: s = a.ToString(); break;
            }
            // Once the cache holds 1024 entries, new strings are still returned but are no longer
            // stored, so they are rebuilt on every call.
            if (_hs.Count < 1024) _hs[k] = s;
            return s;
        }
        /// <summary>The record as coloured words (level, won, lost, drawn, streak) on one line; when the line does not fit,
        /// the streak, then the draws, then the level are dropped.</summary>
        void RecordWords(Rect r, int lv, int won, int lost, int drawn, int streak, GUIStyle st, Palette P, bool centre)
        {
            // Only the Repaint pass draws and measures here; every other event pass returns at
            // once.
            if (Event.current.type != EventType.Repaint) return;
            float gap = 10f * UIKit.Scale;
            // The level appears only when lv is 0 or more, draws only when above zero, and the
            // streak only from 2 up.
            string lvS = lv >= 0 ? HS(8, lv) : null;
            string wonS = HS(24, won);
            string lostS = HS(25, lost);
            string drawnS = drawn > 0 ? HS(26, drawn) : null;
            string streakS = streak >= 2 ? HS(9, streak) : null;
            // Every measured width except won's includes one leading gap, so adding the widths
            // gives the full line length.
            float lvW = lvS != null ? TextW(st, lvS) + gap : 0f;
            float wonW = TextW(st, wonS);
            float lostW = gap + TextW(st, lostS);
            float drawnW = drawnS != null ? gap + TextW(st, drawnS) : 0f;
            float streakW = streakS != null ? gap + TextW(st, streakS) : 0f;
            // Pieces are dropped in order while the line is too wide. For example, with a width of
            // 200 and level 50, won 60, lost 70 and drawn 60, the total of 240 is too wide even
            // without the streak; dropping drawn leaves 180, which fits.
            if (lvW + wonW + lostW + drawnW + streakW > r.width) { streakW = 0f; streakS = null; }
            if (lvW + wonW + lostW + drawnW > r.width) { drawnW = 0f; drawnS = null; }
            if (lvW + wonW + lostW > r.width) { lvW = 0f; lvS = null; }
            // A centred line is never allowed to start left of r.x, so an overlong line overflows
            // on the right.
            float x = centre ? Mathf.Max(r.x, r.center.x - (lvW + wonW + lostW + drawnW + streakW) * 0.5f) : r.x;
            // The style is shared, so its alignment is forced to left for the pieces and put back
            // at the end.
            TextAnchor keep = st.alignment;
            st.alignment = TextAnchor.MiddleLeft;
            if (lvS != null)
            {
                Label(new Rect(x, r.y, lvW, r.height), lvS, st, P.Dim);
                x += lvW;
            }
            Label(new Rect(x, r.y, wonW + 2f, r.height), wonS, st, Plain.GOOD);
            x += wonW + gap;
            Label(new Rect(x, r.y, lostW, r.height), lostS, st, Plain.BAD);
            // lostW includes the gap that was already stepped over, so taking the gap back leaves
            // x at the end of the lost text, ready for the next piece's own gap.
            x += lostW - gap;
            if (drawnS != null)
            {
                x += gap;
                Label(new Rect(x, r.y, drawnW, r.height), drawnS, st, Plain.OKAY);
                x += drawnW - gap;
            }
            if (streakS != null)
            {
                x += gap;
                // A streak of 3 or more is gold; a streak of 2 uses the ink colour.
                Label(new Rect(x, r.y, streakW, r.height), streakS, st, streak >= 3 ? P.Gold : P.Ink);
            }
            st.alignment = keep;
        }
        static string RestText(long ms)
        {
            // Milliseconds are rounded up to whole seconds, and negative values become 0. Under an
            // hour the result is m:ss: 61001 ms gives 62 s, shown as "1:02". From an hour up it is
            // hours and minutes: 3900 s gives "1h 05m".
            long s = System.Math.Max(0, (ms + 999) / 1000);
            if (s < 3600) return (s / 60) + ":" + (s % 60).ToString("00");
            return (s / 3600) + "h " + ((s % 3600) / 60).ToString("00") + "m";
        }
        /// <summary>Fitted label tinted through GUI.contentColor; the style's own text colour is reset to white.</summary>
        static void FitLabel(Rect r, string t, GUIStyle st, Color c)
        {
            // GUI.contentColor tints the text, so the style's own colour is set to white to keep
            // the tint exactly c; the previous content colour is restored afterwards.
            Color sv = GUI.contentColor; GUI.contentColor = c;
            st.normal.textColor = Color.white;
            UIKit.Fit(r, t, st, 0.62f);
            GUI.contentColor = sv;
        }
        void RoundBlock(Rect rb, BattleDirector d, float s, Palette P)
        {
            // There are three stacked rows at 5, 25 and 40 scaled units: a title, a count line and
            // a move or match line.
            ModePlan pl = d.Plan; ModeDef def = pl.Def;
            var r = new Rect(rb.x, rb.y + 5 * s, rb.width, 18 * s);
            var line = new Rect(rb.x, rb.y + 25 * s, rb.width, 14 * s);
            var rec = new Rect(rb.x, rb.y + 40 * s, rb.width, 14 * s);
            if (def.Survival)
            {
                // Survival counts foes from 1, so a streak of 0 shows "FOE 1".
                Label(r, HS(1, pl.Streak + 1), _sMidC, P.Ink);
                Label(line, HS(2, pl.SurvivalPay(Mathf.Max(0, _escrowed))), _sTinyC, P.Gold);
                Label(rec, MvStr(d.MoveCount, def.MoveCap), _sTinyC, P.Dim);
            }
            else if (def.Elimination)
            {
                Label(r, HS(3, pl.Clash + 1), _sMidC, P.Ink);
                Label(line, HS(4, pl.Alive(0), pl.Alive(1)), _sTinyC, P.Ink);
                Label(rec, MvStr(d.MoveCount, def.MoveCap), _sTinyC, P.Dim);
            }
            else
            {
                Label(r, def.Matches > 1 ? HS(5, pl.MatchIdx + 1, def.Matches, pl.Round) : RoundStr(d.Round), _sMidC, P.Ink);
                // When the player is side 1 the colours swap, so the player's own pips stay green.
                bool rv = Mine == 1; // pips follow points
                for (int i = 0; i < def.RoundTarget; i++)
                {
                    // Side 0's pips grow leftward from 20 units left of centre and side 1's grow
                    // rightward from 10 units right of it, each filled up to that side's round
                    // wins. For example, at s 1, left pip 1 sits at centre - 34.
                    Pip(new Rect(rb.center.x - 20 * s - i * 14 * s, rb.y + 27 * s, 10 * s, 10 * s),
                        i < d.RoundWins[0], rv ? P.Red : P.Green, P);
                    Pip(new Rect(rb.center.x + 10 * s + i * 14 * s, rb.y + 27 * s, 10 * s, 10 * s),
                        i < d.RoundWins[1], rv ? P.Green : P.Red, P);
                }
                Label(rec, def.Matches > 1 ? HS(6, pl.MatchWins[0], pl.MatchWins[1]) : MvStr(d.MoveCount, def.MoveCap), _sTinyC, P.Dim);
            }
        }
        /// <summary>The tall variant: the count line and the pips share one row.</summary>
        void RoundBlockTall(Rect rb, BattleDirector d, float s, Palette P)
        {
            ModePlan pl = d.Plan; ModeDef def = pl.Def;
            var r = new Rect(rb.x, rb.y + 3 * s, rb.width, 18 * s);
            var line = new Rect(rb.x, rb.y + 20 * s, rb.width, 16 * s);
            if (def.Survival)
            {
                Label(r, HS(1, pl.Streak + 1), _sMidC, P.Ink);
                Label(line, HS(2, pl.SurvivalPay(Mathf.Max(0, _escrowed))), _sTinyC, P.Gold);
                return;
            }
            if (def.Elimination)
            {
                Label(r, HS(3, pl.Clash + 1), _sMidC, P.Ink);
                Label(line, HS(4, pl.Alive(0), pl.Alive(1)), _sTinyC, P.Ink);
                return;
            }
            Label(r, def.Matches > 1 ? HS(5, pl.MatchIdx + 1, def.Matches, pl.Round) : RoundStr(d.Round), _sMidC, P.Ink);
            string rec = def.Matches > 1 ? HS(6, pl.MatchWins[0], pl.MatchWins[1]) : MvStr(d.MoveCount, def.MoveCap);
            Label(line, rec, _sTinyC, P.Dim);
            // The pips flank the measured text plus 10 units of padding, so the count text and the
            // pips share one row without overlapping.
            float recW = TextW(_sTinyC, rec) + 10 * s;
            // The 8-unit pips are centred vertically in the line rect.
            var pipY = line.y + (line.height - 8 * s) * 0.5f;
            bool rv = Mine == 1; // pips follow points
            for (int i = 0; i < def.RoundTarget; i++)
            {
                Pip(new Rect(rb.center.x - recW * 0.5f - (i + 1) * 11 * s, pipY, 8 * s, 8 * s),
                    i < d.RoundWins[0], rv ? P.Red : P.Green, P);
                Pip(new Rect(rb.center.x + recW * 0.5f + 3 * s + i * 11 * s, pipY, 8 * s, 8 * s),
                    i < d.RoundWins[1], rv ? P.Green : P.Red, P);
            }
        }
        /// <summary>The team as one row of squares, fanned toward centre from their own corner.</summary>
        void TeamStrip(Rect r, int side, float s, Palette P, bool fromRight)
        {
            UiPanel panel = side == Mine ? UiSchema.ArenaStripOwn : UiSchema.ArenaStripRival;
            r = UiLayout.Place(panel, r,
                fromRight ? UiAnchor.TopRight : UiAnchor.TopLeft);
            ModePlan pl = _rig.Dir.Plan;
            System.Collections.Generic.List<Card> ts = pl.Team[side];
            // Each square is at most 10 scaled units and never taller than the strip.
            float step = Mathf.Min(r.height, 10 * s), gap = 4 * s;
            UnityEngine.Color tc = side == 0 ? P.Green : P.Red;
            // In SURVIVAL the rival column shows only the rivals reached so far.
            int shown = pl.Def.Survival && side == 1 ? pl.Streak + 1 : ts.Count;
            // Survival can show more squares than there are team cards, so later reads check i
            // against ts.Count; at most 24 squares are drawn.
            for (int i = 0; i < shown && i < 24; i++)
            {
                // From the right, square i sits at xMax - (i + 1) * step - i * gap. For example,
                // with step 10 and gap 4, square 0 starts at xMax - 10 and square 1 at xMax - 24.
                float x = fromRight ? r.xMax - (i + 1) * step - i * gap : r.x + i * (step + gap);
                var sq = new Rect(x, r.y, step, step);
                bool act = pl.Def.Survival && side == 1 ? i == pl.Streak : i == pl.Active[side];
                bool dn = i < ts.Count && ts[i].Down;
                UnityEngine.Color fill = act ? tc : dn ? A(P.Deep, 0.95f) : A(tc, 0.35f);
                // In multi-match modes the player's own squares take a colour from Match whenever
                // it is not -2: 0 gives green, 1 gives red and any other value gives gold.
                if (pl.Def.Matches > 1 && side == 0 && i < ts.Count && ts[i].Match != -2)
                    fill = ts[i].Match == 0 ? P.Green : ts[i].Match == 1 ? P.Red : P.Gold;
                UIKit.DrawPanel(sq, fill, act ? UnityEngine.Color.white : dn ? A(P.Border, 0.8f) : A(tc, 0.6f), panel, 2f, 1f,
                    act ? 4f : 0f, 0f);
                if (dn) Fill(new Rect(sq.x, sq.center.y - 0.5f * s, sq.width, 1f * s), A(P.Red, 0.9f));
                if (i < ts.Count && ts[i].Ally && side == 0)
                    Fill(new Rect(sq.x + sq.width * 0.35f, sq.y + sq.height * 0.35f, sq.width * 0.3f, sq.height * 0.3f), A(P.Ink, 0.8f));
            }
            // The strip's rect is registered only after Place has adjusted it, so the touch area
            // matches what is drawn.
            HudRect(r);
        }
        /// <summary>The tag chip: opens the bench when a swap is allowed, otherwise says why not.</summary>
        void TagKey(Rect r, BattleDirector d, float s, Palette P)
        {
            // Modes with neither tag rule draw no chip at all.
            if (!d.Plan.Def.RoundTag && !d.Plan.Def.FreeTag) return;
            r = UiLayout.Place(UiSchema.ArenaTag, r, UiAnchor.TopLeft);
            bool live = d.CanTagNow && !d.Auto;
            // Only round-tag modes can be spent, and only side 0's swap flag is checked.
            bool spent = d.Plan.Def.RoundTag && d.Plan.SwapUsed[0];
            int benched = 0;
            foreach (Card bc in d.Plan.Team[0])
                if (!bc.Down) benched++;
            // For example, 4 cards with 1 down gives 3 standing cards, minus the fielded one,
            // which leaves BENCH 2.
            benched = Mathf.Max(0, benched - 1); // the fielded buddy is not on the bench
            UIKit.DrawPanel(r, live ? A(P.Teal, 0.28f) : A(P.Deep, 0.8f),
                live ? P.Teal : A(P.Border, 0.6f), UiSchema.ArenaTag, 9f, 2f, live ? 6f : 0f, 2f);
            HudRect(r);
            Label(new Rect(r.x, r.y + 3 * s, r.width, r.height * 0.5f),
                spent ? "TAG" : "TAG IN", _sMidC, live ? P.Ink : A(P.Dim, 0.7f));
            Label(new Rect(r.x, r.y + r.height * 0.5f, r.width, r.height * 0.45f),
                spent ? "SPENT" : HS(7, benched), _sTinyC, live ? P.Teal : A(P.Dim, 0.6f));
            // An invisible button covers the whole chip, so any press on it is handled here.
            if (UIKit.Button(r, "", GUIStyle.none))
            {
                // A press when the chip is not live and not spent plays the error sound without a
                // banner.
                if (live) { _bench = true; _pickY = 0f; Sfx.Play("toggle", 1f); }
                else if (spent) { Sfx.Play("error", 1f); Banner("THE SWAP IS SPENT THIS ROUND"); }
                else Sfx.Play("error", 1f);
            }
        }
        // The fielded buddy's badge, cached per seed.
        string WhoMine()
        {
            ModePlan pl = _rig != null ? _rig.Dir.Plan : null;
            if (pl == null) return "";
            Card mine = pl.Cur(0);
            // The badge is rebuilt only when the fielded card's seed is a different string
            // instance, because the comparison is by reference.
            if (!ReferenceEquals(_whoFor, mine.Seed))
            {
                _whoFor = mine.Seed;
                _whoMineS = mine.Ally ? "ALLY" : HS(8, Rec(mine.Seed).Level);
            }
            return _whoMineS;
        }

        // Rects drawn this frame that own touches; swapped in at each repaint.
        void HudRect(Rect r) { if (Event.current.type == EventType.Repaint) _hudRectsNext.Add(r); }
        void HudRectsSwap()
        {
            if (Event.current.type != EventType.Repaint) return;
            // The two lists are swapped rather than reallocated; the list just filled becomes the
            // active one, and the other is cleared to collect the next frame.
            List<Rect> t = _hudRects; _hudRects = _hudRectsNext; _hudRectsNext = t; _hudRectsNext.Clear();
        }
        bool InHud(Vector2 screenPos)
        {
            // y is flipped against Screen.height to move the position into GUI coordinates, which
            // run top-down, before testing the rects.
            var p = new Vector2(screenPos.x, Screen.height - screenPos.y);
            for (int i = 0; i < _hudRects.Count; i++)
                if (_hudRects[i].Contains(p)) return true;
            return false;
        }
        public string GestureOwner { get { return _owner.ToString(); } }
        bool SheetOpen
        {
            get
            {
                // Any overlay flag, any mode other than Fight, or a director that is choosing
                // counts as a sheet being open.
                return _confirmForfeit || _picker || _compare || _bench || _refusal != null
                    || _mode != Mode.Fight || (_rig != null && _rig.Dir.Choosing);
            }
        }
    }
}

/*
 * Draws the arena screen's battle HUD and its end-of-match cards with Unity's immediate-mode GUI:
 * HP and energy bars, status badges, the move grid, the forfeit prompt and the result card. The
 * bars and the grid read live values from the rig's director (_rig.Dir) on every paint. A click on
 * a grid cell goes either to the live half (LiveAct) or to the director's Act. The result card
 * runs its own clock, _resultT, which drives the title pop, the payout count-up and the single
 * jackpot burst. Several string builders cache their text and rebuild it only when the values
 * behind it change, and ResultAim keeps the camera aware of where the landscape card sits.
 */
using System;
using System.Collections.Generic;
using Buddies.Arena.Director;
using Buddies.Arena.Fx;
using Buddies.Cards;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Data;
using Buddies.Scan;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.Arena
{
    public sealed partial class ArenaScreen : MonoBehaviour
    {
        /// <summary>Whether this device may pick a move now: its local turn off Auto, or its live half's turn.</summary>
        private bool MyTurn(BattleDirector d)
        {
            return _live == null ? d.PlayerTurn && !d.Auto : LiveCanAct(d);
        }

        /// <summary>
        /// HP bar: a pale lag strip behind the fill (the director's HpLag), the fill colored by
        /// level and pulsing below a quarter, and the numbers on top.
        /// </summary>
        void HpBar(Rect hb, int side, Color hpC, Palette P, bool fromRight)
        {
            BattleDirector d = _rig.Dir;
            // The floor of 1 keeps the divisions below from dividing by zero, so a zero or
            // negative HpMax draws as a 1-HP bar.
            float max = Mathf.Max(1f, d.HpMax[side]);
            float cur = Mathf.Clamp(d.Hp[side], 0f, max);
            // Lag is never shorter than the current HP. With max 100, cur 40 and HpLag 70, the
            // pale strip spans 70% and the fill 40%, so 30 points of recent damage show. When
            // HpLag is below cur, as after healing, the strip sits hidden under the fill.
            float lag = Mathf.Clamp(Mathf.Max(d.HpLag[side], cur), 0f, max);
            // Draw order gives the layering, since each later fill paints over earlier ones: dark
            // track first, then the lag strip, then the HP fill.
            Fill(hb, new Color(0.03f, 0.05f, 0.09f, 0.95f));
            Fill(Part(hb, lag / max, fromRight), new Color(1f, 0.93f, 0.8f, 0.85f));
            Rect cr = Part(hb, cur / max, fromRight);
            Color lvl = Plain.LevelSmooth(cur / max);
            // Below 25% the Lerp weight swings between -0.1 and 0.4 about 1.3 times a second.
            // Color.Lerp clamps the negative part, so the pulse rests briefly on the plain level
            // color each cycle.
            Fill(cr, cur / max < 0.25f ? Color.Lerp(lvl, Color.white, 0.15f + 0.25f * Mathf.Sin(Time.unscaledTime * 8f)) : lvl);
            // A translucent white band over the top 35% of the fill only, so it shrinks along with
            // the HP.
            Fill(new Rect(cr.x, cr.y, cr.width, cr.height * 0.35f), new Color(1f, 1f, 1f, 0.18f));
            // The numbers use the clamped values rounded to integers, so overheal or negative HP
            // never shows.
            OutLabel(hb, HpStr(side, Mathf.RoundToInt(cur), Mathf.RoundToInt(max)), _sTinyC, Color.white);
        }

        /// <summary>
        /// Energy bar: gold fill up to the ultimate's 100, flashing when full, split into five cells.
        /// </summary>
        void EnBar(Rect eb, int side, Palette P, bool fromRight)
        {
            BattleDirector d = _rig.Dir;
            // Energy is clamped to 0..100 for display only; the director's value is not changed.
            float cur = Mathf.Clamp(d.En[side], 0f, 100f);
            Fill(eb, new Color(0.03f, 0.05f, 0.09f, 0.95f));
            // At 100 or more the fill flashes between 0% and 80% of the way to white.
            Fill(Part(eb, cur / 100f, fromRight), cur >= 100f
                ? Color.Lerp(P.Gold, Color.white, 0.4f + 0.4f * Mathf.Sin(Time.unscaledTime * 7f)) : P.Gold);
            float s = UIKit.Scale;
            // Four dividers at 1/5 through 4/5 of the width, each one scaled pixel wide and
            // shifted half its width so it centers on the boundary.
            for (int i = 1; i < 5; i++) Fill(new Rect(eb.x + eb.width * i / 5f - 0.5f * s, eb.y, 1f * s, eb.height), new Color(0f, 0f, 0f, 0.6f)); //cells
        }

        /// <summary>
        /// Lays out one chip per status from the chosen edge inward, in list order. At the first
        /// chip that would cross the placed rect it stops, so later statuses are dropped rather
        /// than wrapped.
        /// </summary>
        void Badges(Rect r, int side, float s, Palette P, bool fromRight)
        {
            BattleDirector d = _rig.Dir;
            // St can be null before the battle state exists; then nothing is drawn.
            List<StatusInstance> sts = d.St != null ? d.St.Participants[side].Statuses : null;
            if (sts == null || sts.Count == 0 || r.width <= 0f) return;
            UiPanel pnl = side == Mine ? UiSchema.ArenaBadgesOwn : UiSchema.ArenaBadgesRival;
            r = UiLayout.Place(pnl, r, fromRight ? UiAnchor.TopRight : UiAnchor.TopLeft);
            float x = fromRight ? r.xMax : r.x;
            for (int i = 0; i < sts.Count; i++)
            {
                StatusInstance st = sts[i];
                string label = BadgeStr(st.Kind, st.Stacks, st.TurnsLeft);
                float bw = TextW(_sTinyC, label) + 10f * s;
                // When growing from the right, the chip fits only if its left edge stays at or
                // right of r.x; when growing from the left, its right edge must stay inside
                // r.xMax.
                if (fromRight ? x - bw < r.x : x + bw > r.xMax) break;
                Rect bd = fromRight ? new Rect(x - bw, r.y, bw, r.height) : new Rect(x, r.y, bw, r.height);
                Color c = ArenaColors.Status(st.Kind);
                UIKit.DrawPanel(bd, A(Color.Lerp(P.Deep, c, 0.25f), 0.92f), c, pnl, 6f, 1.5f, 0f, 0f);
                HudRect(bd);
                Label(bd, label, _sTinyC, Color.Lerp(c, Color.white, 0.5f));
                // Advances by the chip width plus a 4-unit gap, leftward when anchored on the
                // right.
                x += fromRight ? -(bw + 4f * s) : bw + 4f * s;
            }
        }

        /// <summary>
        /// The move slots, each with its cost or power and the foe's affinity -
        /// IMMUNE / RESIST x0.5 / WEAK x1.5.
        /// </summary>
        void DrawGrid(Rect grid, int cols, float s, Palette P, BattleDirector d)
        {
            // Ceiling division, e.g. 5 slots in 2 columns gives 3 rows.
            int rows = (SLOTS.Length + cols - 1) / cols;
            float gap = 6f * s;
            // The width is split into cols equal cells separated by cols-1 gaps, and the height
            // likewise into rows.
            float bw = (grid.width - (cols - 1) * gap) / cols;
            float bh = (grid.height - (rows - 1) * gap) / rows;
            HudRect(grid);
            int me = Mine;
            Participant mine = d.St != null ? d.St.Participants[me] : null;
            bool ultReady = mine != null && d.En[me] >= 100f;
            bool myTurn = MyTurn(d);
            // Edge detection: the sound and banner fire only on the paint where ultReady flips
            // from false to true, and not once the match has ended. _ultWasReady is written
            // straight after, so later GUI events in the same frame do not repeat them.
            if (ultReady && !_ultWasReady && d.Phase != Director.Phase.MatchEnd)
            {
                Sfx.Play("reveal", 1f); //the ultimate just became available
                ArenaFeel.On("banner", -1);
            }
            _ultWasReady = ultReady;
            for (int i = 0; i < SLOTS.Length; i++)
            {
                string id = SLOTS[i];
                // Row-major placement: slot i goes to column i % cols and row i / cols.
                Rect b = new Rect(grid.x + (i % cols) * (bw + gap), grid.y + (i / cols) * (bh + gap), bw, bh);
                if (Guide.On) Guide.Target(MOVE_IDS[i], b);

                Entity foe = d.E[1 - me];
                // Guard and catalyst have no Move entry; every other slot id is looked up in my
                // entity's move set.
                Move mv = id == "guard" || id == "catalyst" ? null : d.E[me].Moves.Get(id);
                // A cell is usable only on my turn, with a participant present, when SmartAi
                // judges the move affordable.
                bool can = myTurn && mine != null && SmartAi.Affordable(d.St, mine, id);
                string elem = mv != null ? mv.Element : id == "catalyst" ? "Neutral" : "Neutral";
                // Move cells take their element's color, the guard cell blue, and the catalyst
                // cell the color of my entity's catalyst category.
                Color t = mv != null ? ArenaColors.Of(elem).Main
                    : id == "guard" ? P.Blue : ArenaColors.Catalyst(Battle.CatalystCategory(d.E[me].Classification));
                bool isUlt = id == "ultimate";
                // The ultimate cell's glow pulses between 3 and 13 while energy is full.
                float glow = isUlt && ultReady ? 8f + 5f * Mathf.Sin(Time.unscaledTime * 5f) : 0f;
                UIKit.DrawPanel(b, can ? A(P.Deep, 0.95f) : A(P.Deep, 0.72f), can ? t : A(P.Border, 0.6f), UiSchema.ArenaMoves, 11f, can ? 2.5f : 1.5f, glow, 3f);
                float dim = can ? 1f : 0.45f;
                string mult = null;
                Color ec = P.Dim;
                double aff = 1.0;
                if (mv != null)
                {
                    aff = SmartAi.AffinityMod(mv.Element, foe);
                    // The affinity maps onto a chip: at least 1.4 is WEAK, at most 0.01 is IMMUNE,
                    // below 0.9 is RESIST, and anything else, such as 1.0, gets no chip.
                    mult = aff >= 1.4 ? "WEAK x1.5" : aff <= 0.01 ? "IMMUNE" : aff < 0.9 ? "RESIST x0.5" : null;
                    ec = aff >= 1.4 ? P.Gold : aff <= 0.01 ? P.Dim : P.Red;
                    // small cells: the short glyph only when the full one will not fit
                    if (mult != null && 8f * s + (isUlt ? 15f * s : 0f) + TextW(_sTiny, SLOT_LBL[i]) + 8f * s + TextW(_sTinyC, mult) + 10f * s + 6f * s > b.width)
                        mult = aff >= 1.4 ? "x1.5" : aff <= 0.01 ? "x0" : "x0.5";
                }
                // the name band leaves room for the multiplier chip on the right
                float multW = mult != null ? TextW(_sTinyC, mult) + 10f * s : 0f;
                // The name band is inset 8 units on each side and also loses the chip width plus a
                // 4-unit gap when a chip is shown.
                Rect nameBand = new Rect(b.x + 8f * s, b.y + 4f * s, b.width - 16f * s - (multW > 0f ? multW + 4f * s : 0f), 14f * s);
                if (isUlt)
                {
                    // The ultimate gets a spark icon, and the band moves 15 units right to clear
                    // it.
                    Icon(new Rect(nameBand.x, nameBand.y + 1f * s, 12f * s, 12f * s), "spark", A(ultReady ? P.Gold : P.Dim, dim));
                    nameBand.x += 15f * s;
                    nameBand.width -= 15f * s;
                }
                FitLabel(nameBand, SLOT_LBL[i], _sTiny, A(isUlt && ultReady ? P.Gold : P.Dim, dim));
                // Guard shows a fixed name, and the catalyst shows its category in capitals.
                string nm = mv != null ? mv.Name : id == "guard" ? "Raise Guard" : Battle.CatalystCategory(d.E[me].Classification).ToUpperInvariant();
                UnityEngine.Rect mvName = new UnityEngine.Rect(b.x + 8f * s, b.y + 18f * s, b.width - 16f * s, 20f * s);
                Label(mvName, nm, FitName(nm, mvName.width), A(P.Ink, dim));
                UnityEngine.Rect mvElem = UiLayout.Place(UiSchema.ArenaMoveElement, new UnityEngine.Rect(b.x + 8f * s, b.yMax - 19f * s, Mathf.Min(62f * s, b.width * 0.5f), 14f * s), UiAnchor.TopLeft);
                // GUI.color's alpha is scaled by dim around the panel draw and then restored, so
                // the element tag fades with a disabled cell without tinting later draws.
                UnityEngine.Color gc = UnityEngine.GUI.color;
                UnityEngine.GUI.color = new UnityEngine.Color(gc.r, gc.g, gc.b, gc.a * dim);
                UIKit.DrawPanel(mvElem, A(t, 0.27f), t, UiSchema.ArenaMoveElement, 6f, 1.5f, 0f, 0f);
                UnityEngine.GUI.color = gc;
                Label(mvElem, (mv != null ? elem : id == "guard" ? "DEFEND" : "BOON").ToUpperInvariant(), _sTinyC, A(Color.Lerp(t, Color.white, 0.45f), dim));
                // The ultimate always costs 100; other moves cost their Energy, and guard and
                // catalyst cost 0.
                int cost = isUlt ? 100 : mv != null ? mv.Energy : 0;
                // A cost shows when positive; a free move shows its power instead, and guard and
                // catalyst show neither.
                if (cost > 0)
                    Label(new Rect(b.xMax - 48f * s, b.yMax - 19f * s, 40f * s, 14f * s), CostStr(cost), _sTinyR, A(P.Gold, dim));
                else if (mv != null)
                    Label(new Rect(b.xMax - 56f * s, b.yMax - 19f * s, 48f * s, 14f * s), PwrStr(mv.Power), _sTinyR, A(PwrInk, dim));
                if (mult != null)
                {
                    UnityEngine.Rect mvMult = UiLayout.Place(UiSchema.ArenaMoveEffect, new UnityEngine.Rect(b.xMax - 6f * s - multW, b.y + 4f * s, multW, 14f * s), UiAnchor.TopRight);
                    UnityEngine.Color gc2 = UnityEngine.GUI.color;
                    UnityEngine.GUI.color = new UnityEngine.Color(gc2.r, gc2.g, gc2.b, gc2.a * dim);
                    UIKit.DrawPanel(mvMult, A(ec, 0.25f), ec, UiSchema.ArenaMoveEffect, 6f, 1.5f, 0f, 0f);
                    UnityEngine.GUI.color = gc2;
                    Label(mvMult, mult, _sTinyC, A(Color.Lerp(ec, Color.white, 0.35f), dim));
                }
                if (isUlt && ultReady)
                    for (int j = 0; j < 5; j++) // energy flecks
                    {
                        // Each fleck's phase cycles 0..1 about every 1.43 seconds, offset by 0.2
                        // per fleck. It rises from the cell bottom and fades out as the phase
                        // nears 1.
                        float ph = Mathf.Repeat(Time.unscaledTime * 0.7f + j * 0.2f, 1f);
                        Fill(new Rect(b.x + b.width * (0.15f + 0.17f * j), b.yMax - ph * b.height, 3f * s, 3f * s), A(Color.Lerp(t, Color.white, 0.5f), (1f - ph) * 0.9f));
                    }

                // The invisible button covers the whole cell and is drawn after its visuals.
                // Clicks when it is not my turn do nothing. If Act refuses a usable move on my
                // turn, the flow drops into the error branch and its energy banner.
                if (UIKit.Button(b, "", GUIStyle.none))
                {
                    if (can && _live != null) LiveAct(id); //your half
                    else if (can && d.Act(id)) { Sfx.Play("confirm", 1f); if (Haptics.Enabled) Haptics.Tick(); }
                    else if (myTurn) { Sfx.Play("error", 1f); Banner(isUlt ? "THE ULTIMATE NEEDS 100 ENERGY" : "NOT ENOUGH ENERGY"); }
                }
            }
        }

        /// <summary>Forfeit confirm card.</summary>
        void DrawForfeit(float x, float w, float s, Palette P, bool land)
        {
            // A 55% black veil over the whole screen sits behind the card.
            Fill(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.55f));
            // In landscape the card is capped at 440 scaled units and centered. In portrait it
            // takes 88% of the width, starting at 6%, which also centers it.
            float cw = land ? Mathf.Min(w, 440f * s) : w * 0.88f;
            Rect c = land ? new Rect(x + (w - cw) * 0.5f, Screen.height * 0.5f - 75f * s, cw, 150f * s) : new Rect(x + w * 0.06f, Screen.height * 0.36f, cw, 150f * s);
            c = UiLayout.Place(UiSchema.ArenaForfeit, c, UiAnchor.Center);
            UIKit.DrawPanel(c, A(P.Surface, 0.97f), P.Red, UiSchema.ArenaForfeit, 14f, 2.5f, 10f, 3f);
            HudRect(new Rect(0f, 0f, Screen.width, Screen.height));
            Label(new Rect(c.x, c.y + 14f * s, c.width, 26f * s), "FORFEIT THIS MATCH?", _sBigC, P.Ink);
            // The message depends on the case: training stakes nothing, an escrowed wager is named
            // as lost, and otherwise only the loss is stated.
            Label(new Rect(c.x + 16f * s, c.y + 44f * s, c.width - 32f * s, 40f * s),
                Training ? "The training ends here - nothing is staked or recorded."
                         : _escrowed > 0 ? "The wager (" + N(_escrowed) + " bits) is lost and it counts as a loss." : "It counts as a loss.", _sDimC, P.Dim);
            Rect no = new Rect(c.x + 16f * s, c.yMax - 50f * s, c.width / 2f - 24f * s, 38f * s);
            Rect yes = new Rect(c.center.x + 8f * s, c.yMax - 50f * s, c.width / 2f - 24f * s, 38f * s);
            // Forfeit runs only when the guide allows "arena.back"; the prompt flag is cleared
            // first.
            if (UIKit.Button(no, "FORFEIT", UIKit.Btn) && Guide.Allows("arena.back")) { _confirmForfeit = false; Forfeit(); }
            if (UIKit.Button(yes, "FIGHT ON", UIKit.BtnPri)) { _confirmForfeit = false; Sfx.Play("click", 1f); }
        }

        /// <summary>
        /// The result card: title, payout count-up, balance, notes, ledger and level, an unlocked
        /// doctrine, the lead's rest, and the next-step buttons.
        /// </summary>
        void DrawResult(float x, float w, float top, float bottom, float s, Palette P, bool land)
        {
            // The clock advances only on Repaint, so the several Layout and input events that
            // OnGUI receives each frame do not speed up the animations.
            if (Event.current.type == EventType.Repaint) _resultT += Time.unscaledDeltaTime;
            if (Training) { DrawTrainingResult(x, w, top, bottom, s, P, land); return; }
            if (_result == null || _plan == null) return;
            bool won = _result.Result == "won", draw = _result.Result == "draw", forfeit = _result.Result == "forfeit";
            // The title and line words are rebuilt only when _resFor no longer matches the current
            // result.
            if (_resFor != _result) ResultWords();
            Color col = won ? P.Gold : draw ? P.Blue : P.Red;
            // When the ArenaResultRefit flag is on, the compact card replaces this layout
            // entirely.
            if (UiLayout.KB(UiSchema.ArenaResultRefit)) { DrawResultCompact(x, w, top, bottom, s, P, land, forfeit, col); return; }
            // The height is a base of 223 plus each optional row. For example, notes and a ledger
            // while not replaying give (223 + 19 + 46 + 16) * s = 304 * s.
            float need = 223f * s
                + (_resNotes.Count > 0 ? (16f + 3f) * s : 0f) + (_recAfter != null ? (22f + 24f) * s : 0f)
                + (_unlocked != null ? (ZoneHead + 4f) * s : 0f) + (_replaying ? 0f : 16f * s);
            Rect panel;
            // In landscape the card fills the right half minus a gap, is vertically centered, and
            // is never taller than the space between top and bottom.
            if (land)
            {
                float ch = Mathf.Min(bottom - top, need); float cw = w * 0.5f - 6f * s;
                panel = new Rect(x + w - cw, top + (bottom - top - ch) * 0.5f, cw, ch);
            }
            else panel = new Rect(x, bottom - need, w, need); // bottom-docked: flush on the board
            panel = UiLayout.Place(UiSchema.ResultCard, panel, land ? UiAnchor.MidRight : UiAnchor.BottomCenter);
            UIKit.DrawPanel(panel, A(P.Surface, 0.95f), col, UiSchema.ResultCard, 16f, 3f, 14f, 3f);
            HudRect(new Rect(0f, 0f, Screen.width, Screen.height));

            // the title pops in with a brief outset scale around its center
            float et = Mathf.Clamp01(_resultT / 0.35f);
            // The scale peaks near 1.125 around mid-animation and returns to exactly 1 at 0.35
            // seconds.
            float outset = 1f + 0.25f * Mathf.Sin(et * Mathf.PI) * (1f - et);
            Rect tl = new Rect(panel.x, panel.y + 10f * s, panel.width, 40f * s);
            // The GUI matrix is saved and restored so the pop scales only the title.
            Matrix4x4 resPop = GUI.matrix;
            GUIUtility.ScaleAroundPivot(new Vector2(outset, outset), tl.center);
            Label(tl, _resTitle, _sHuge, col);
            GUI.matrix = resPop;
            FitLabel(new Rect(panel.x + 8f * s, panel.y + 50f * s, panel.width - 16f * s, 22f * s), _resLine, _sMidC, P.Ink);

            // the payout counts up after a short delay
            int pay = _result.Payout;
            // The count-up runs from 0.4 to 1.3 seconds. With pay 200 at _resultT 0.85, the
            // fraction is 0.5 and 100 shows.
            int shown = Mathf.RoundToInt(pay * Mathf.Clamp01((_resultT - 0.4f) / 0.9f));
            Rect payBox = UiLayout.Place(UiSchema.ResultPayout, new Rect(panel.center.x - 90f * s, panel.y + 78f * s, 180f * s, 40f * s), UiAnchor.TopLeft);
            UIKit.DrawPanel(payBox, A(P.Deep, 0.95f), pay > 0 ? P.Gold : P.Border, UiSchema.ResultPayout, 12f, 2f, pay > 0 ? 8f : 0f, 2f);
            Icon(new Rect(payBox.x + 12f * s, payBox.y + 9f * s, 22f * s, 22f * s), "bits", pay > 0 ? P.Gold : P.Dim);
            Label(new Rect(payBox.x + 40f * s, payBox.y, payBox.width - 48f * s, payBox.height),
                pay > 0 ? "+" + N(shown) : _result.Ante > 0 ? "-" + N(_result.Ante) : "0", _sBig, pay > 0 ? P.Gold : P.Dim);
            float ly = payBox.yMax + 3f * s;

            // This runs before the balance label so the burst's target is set to that line's rect.
            PayoutJackpot(payBox, new Rect(panel.x, ly, panel.width, 16f * s), pay);
            Label(new Rect(panel.x, ly, panel.width, 16f * s), _replaying ? "A RECORDED BATTLE - NOTHING AT STAKE" : "BALANCE " + N(Jackpot.Shown(_balance)), _sTinyC, P.Dim);
            ly += 18f * s;
            if (_resNotes.Count > 0)
            {
                // The joined notes line is rebuilt when the note count changes or no line exists
                // yet.
                if (_notesFor != _resNotes.Count || _notesLine == null) { _notesFor = _resNotes.Count; _notesLine = string.Join("   *   ", _resNotes.ToArray()); }
                // During a replay, any verdict other than IDENTICAL turns the notes red.
                bool broke = _replaying && _replayVerdict != "IDENTICAL";
                FitLabel(new Rect(panel.x + 10f * s, ly, panel.width - 20f * s, 16f * s), _notesLine, _sTinyC, broke ? P.Red : P.Gold);
                ly += 19f * s;
            }

            // the win/loss ledger and the lead's level
            if (_recAfter != null)
            {
                // Draws appear only when non-zero and the streak only from 2; from a streak of 3
                // the line turns gold.
                string led = "W " + N(_recAfter.Wins) + "   L " + N(_recAfter.Losses)
                    + (_recAfter.Draws > 0 ? "   D " + N(_recAfter.Draws) : "")
                    + (_recAfter.Streak >= 2 ? "   STREAK " + N(_recAfter.Streak) : "");
                Label(new Rect(panel.x, ly, panel.width, 20f * s), led, _sMidC, _recAfter.Streak >= 3 ? P.Gold : P.Ink);
                ly += 22f * s;
                // With no earlier record the level before counts as zero wins, so the first win
                // can show a level up.
                int lv0 = Kit.ArenaEconomy.Level(_recBefore != null ? _recBefore.Wins : 0);
                int lv1 = Kit.ArenaEconomy.Level(_recAfter.Wins);
                if (lv1 > lv0)
                {
                    float pulse = 0.6f + 0.4f * Mathf.Sin(_resultT * 6f);
                    Label(new Rect(panel.x, ly, panel.width, 22f * s), "LEVEL UP   LV " + N(lv0) + " > " + N(lv1), _sBigC, A(P.Gold, pulse));
                }
                else Label(new Rect(panel.x, ly, panel.width, 22f * s), BuddyName.Upper(_plan.Team[Mine][0].E) + "  LV " + N(lv1), _sMidC, P.Dim);
                ly += 24f * s;
            }
            // a doctrine this result unlocked
            if (_unlocked != null)
            {
                float upPulse = 0.65f + 0.35f * Mathf.Sin(_resultT * 5f);
                Rect un = UiLayout.Place(UiSchema.ResultUnlocked, new Rect(panel.x + 14f * s, ly, panel.width - 28f * s, ZoneHead * s), UiAnchor.TopLeft);
                UIKit.DrawPanel(un, A(P.Deep, 0.95f), A(P.Gold, upPulse), UiSchema.ResultUnlocked, 9f, 2f, 6f, 0f);
                Label(un, "DOCTRINE UNLOCKED   " + _unlocked.Name, _sMidC, A(P.Gold, upPulse));
                ly += LiveTurnSec * s;
            }

            if (_replaying)
            {
                // a recorded battle: watch it again or leave - nothing is paid
                float wcw = (panel.width - LiveTurnSec * s) / 2f; float waBy = panel.yMax - 56f * s;
                if (UIKit.Button(new Rect(panel.x + 10f * s, waBy, wcw, 44f * s), "WATCH AGAIN", UIKit.BtnPri)) { Sfx.Play("confirm", 1f); WatchAgain(); }
                if (UIKit.Button(new Rect(panel.x + 20f * s + wcw, waBy, wcw, 44f * s), "EXIT", UIKit.Btn)) { Sfx.Play("back", 1f); Leave(); }
                return;
            }
            // whether the lead needs rest before the next fight
            string acc = _plan.Team[Mine][0].Seed; bool ws = Resting(acc);
            // After a forfeit a ready lead gets no line; only a resting lead is reported.
            Label(new Rect(panel.x, ly, panel.width, 16f * s), ws ? "YOUR LEAD RESTS " + RestText(RestLeft(acc)) : forfeit ? "" : "YOUR LEAD IS READY", _sTinyC, ws ? P.Red : P.Dim);

            // online against a curator: AGAIN / LOBBY / EXIT, no wager
            if (Online && CuratorKind(_rivalKind))
            {
                float lcw = (panel.width - 40f * s) / 3f, lBy = panel.yMax - 56f * s;
                if (UIKit.Button(new Rect(panel.x + 10f * s, lBy, lcw, 44f * s), "AGAIN", UIKit.BtnPri)) { Sfx.Play("confirm", 1f); Rematch(); }
                if (UIKit.Button(new Rect(panel.x + 20f * s + lcw, lBy, lcw, 44f * s), "LOBBY", UIKit.Btn)) { Sfx.Play("click", 1f); ToLobby(); }
                if (UIKit.Button(new Rect(panel.x + LiveTurnSec * s + 2f * lcw, lBy, lcw, 44f * s), "EXIT", UIKit.Btn)) { Sfx.Play("back", 1f); Leave(); }
                return;
            }
            // Four buttons share the width, with a 10-unit margin and gap around each.
            float bcw = (panel.width - 50f * s) / 4f; float by = panel.yMax - 56f * s;
            // The ante is clamped to the current bits and written back to _ante only when REMATCH
            // is pressed.
            int lockedAnte = Kit.ArenaEconomy.Clamp(_ante, _store.Bits);
            if (UIKit.Button(new Rect(panel.x + 10f * s, by, bcw, 44f * s), "REMATCH", UIKit.BtnPri)) { Sfx.Play("confirm", 1f); _ante = lockedAnte; Rematch(); }
            if (UIKit.Button(new Rect(panel.x + 20f * s + bcw, by, bcw, 44f * s), "NEW RIVAL", UIKit.Btn)) { Sfx.Play("click", 1f); NewRival(); }
            if (UIKit.Button(new Rect(panel.x + LiveTurnSec * s + 2f * bcw, by, bcw, 44f * s), "LOBBY", UIKit.Btn)) { Sfx.Play("click", 1f); ToLobby(); }
            if (UIKit.Button(new Rect(panel.x + 40f * s + 3f * bcw, by, bcw, 44f * s), "EXIT", UIKit.Btn)) { Sfx.Play("back", 1f); Leave(); }
            // The wager label sits just above the REMATCH button.
            if (lockedAnte > 0)
                Label(new Rect(panel.x + 10f * s, by - 16f * s, bcw, 14f * s), "wager " + N(lockedAnte), _sTinyC, P.Dim);
        }

        // result-card height: unscaled rows plus g-scaled gaps, times the UI scale
        float ResultNeed(float s, float g)
        {
            // Optional rows are added the same way DrawResult adds them, but only their gaps are
            // scaled by g before the whole is multiplied by s.
            float need = 28f * g + 36f + 20f + HeroH + 44f;
            if (_resNotes.Count > 0) need += 16f + 3f * g;
            if (_recAfter != null) need += 22f + 4f * g;
            if (_unlocked != null) need += ZoneHead + 4f * g;
            if (!_replaying) need += 16f;
            return need * s;
        }

        static float ResultCardW(float w, float s)
        {
            // The width is half the given width minus a gap, capped by the ArenaResultMaxW layout
            // value scaled by s.
            return Mathf.Min(w * 0.5f - 6f * s, UiLayout.K(UiSchema.ArenaResultMaxW) * s);
        }

        static float ResultCardLeft()
        {
            // the left edge of the landscape result card, inside the safe area
            float u = UIKit.Scale;
            // It rebuilds the landscape card's horizontal placement from Screen.safeArea, with a
            // 10-unit inset on each side, and returns only the placed rect's x.
            Rect s = Screen.safeArea;
            float x = s.x + 10f * u, w = s.width - 20f * u;
            float cw = ResultCardW(w, u);
            return UiLayout.Place(UiSchema.ResultCard, new Rect(x + w - cw, 0f, cw, 100f), UiAnchor.MidRight).x;
        }

        /// <summary>
        /// Tells the camera where the result card sits; when it asks for a reframe, the camera
        /// is ticked for the next 2.5 seconds.
        /// </summary>
        void ResultAim(float dt)
        {
            Stage.ArenaCamera cam = _rig != null ? _rig.Cam : null;
            if (cam == null) return;
            // The card's edge is passed only in landscape with refit on; otherwise the camera is
            // told (0, 0).
            bool want = Land && UiLayout.KB(UiSchema.ArenaResultRefit)
                ? cam.TellResultCard(ResultCardLeft(), Screen.width) : cam.TellResultCard(0f, 0f);
            // The camera is told before this check, so a zero delta still updates it without
            // ticking.
            if (dt <= 0f) return;
            // Each reframe request restarts the 2.5-second window, and the camera keeps ticking
            // until the window runs out.
            if (want) _resAimT = 2.5f;
            if (_resAimT > 0f) { _resAimT -= dt; cam.Tick(dt); }
        }

        // the payout burst flies from the payout chip to the balance, once per result,
        // once the count-up has started
        void PayoutJackpot(Rect payBox, Rect balance, int pay)
        {
            if (_replaying || pay <= 0 || _result == null) return;
            // The target is refreshed on every call, so the roll follows the balance line even
            // after the burst.
            Jackpot.Target(balance); // the roll sits on the balance line
            // The burst fires once per result object, and only once 0.4 seconds have passed, in
            // step with the start of the count-up.
            if (_jackFor == _result || _resultT < 0.4f) return;
            _jackFor = _result;
            // The burst starts from the balance minus this payout, floored at 0, and moves toward
            // the current balance.
            Jackpot.Burst(Jackpot.Of(payBox), pay, Mathf.Max(0, _balance - pay), 2);
        }

        // === Paint-path cache: strings rebuilt only when their value changes ===
        string RollBal()
        {
            int b = Jackpot.Shown(_balance);
            // The string is rebuilt only when the shown roll value changes.
            if (b != _rollBal) { _rollBal = b; _rollBalS = b.ToString(); }
            return _rollBalS;
        }

        string PayStr(int pay, int shown, int ante)
        {
            // negatives keyed distinctly: a pay of 55 (-> "+55" at shown==pay) and an ante of
            // 55 (-> "-55") must not share a key
            long key = pay > 0 ? (1L << 40) + shown : ante > 0 ? -(long)ante : 0L;
            if (key != _payK) { _payK = key; _payS = pay > 0 ? "+" + N(shown) : ante > 0 ? "-" + N(ante) : "0"; }
            return _payS;
        }

        // === The compact result card's words, rebuilt only when the result, ledger,
        // unlock or balance change ===
        void ResultCompactWords()
        {
            // The result, ledger and unlock are compared by reference and the balance by value; if
            // all match, the cached words stand.
            if (_rcFor == _result && _rcRecFor == _recAfter && _rcUnlFor == _unlocked && _rcBalFor == _balance) return;
            _rcFor = _result; _rcRecFor = _recAfter; _rcUnlFor = _unlocked; _rcBalFor = _balance;
            _rcBal = N(_balance); _rcUnl = _unlocked != null ? "DOCTRINE UNLOCKED   " + _unlocked.Name : "";
            // Without a ledger, the record and level strings keep their earlier values.
            if (_recAfter == null) return;
            _rcRec = "WON " + N(_recAfter.Wins) + "   LOST " + N(_recAfter.Losses)
                + (_recAfter.Draws > 0 ? "   DRAWN " + N(_recAfter.Draws) : "")
                + (_recAfter.Streak >= 2 ? "   STREAK " + N(_recAfter.Streak) : "");
            // As on the full card, a missing earlier record counts as zero wins.
            _rcLv0 = Kit.ArenaEconomy.Level(_recBefore != null ? _recBefore.Wins : 0);
            _rcLv1 = Kit.ArenaEconomy.Level(_recAfter.Wins);
            _rcLv = _rcLv1 > _rcLv0 ? "LEVEL UP   LV " + N(_rcLv0) + " > " + N(_rcLv1)
                : BuddyName.Upper(_plan.Team[Mine][0].E) + "  LV " + N(_rcLv1);
        }
    }
}

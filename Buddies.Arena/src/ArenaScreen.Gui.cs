/*
 * Draws the arena screen's immediate-mode GUI: a loading or message view, the lobby with its modal
 * sheets, and the battle view shared by fight and result, each in portrait and landscape layouts.
 * OnGUI brackets all drawing in NoticeCard and Guide host begin/end pairs. OnGUIHosted then skips
 * everything in Studio.Clean, disables arena input while the codex card shows, and times the pass
 * with UiPerf. DrawGUI picks the view from _mode and draws the base layer inert while any overlay
 * is open. It then draws at most one sheet, plus refusal, forfeit and banner layers on top, and
 * each path ends with HudRectsSwap.
 */
using Buddies.Arena;
using Buddies.Cards.Codex;
using Buddies.Core;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Data;
using Buddies.Habitat;
using Buddies.Net;
using Buddies.Scan;
using Buddies.Evolution;
using Buddies.Body;
using Buddies.UI.Kit;
using Buddies.UI;
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using System.Linq;
using static Buddies.UI.UIKit;

namespace Buddies.Arena
{
    public sealed partial class ArenaScreen : MonoBehaviour
    {
        /// <summary>
        /// Paints only on Repaint, so Layout and input passes cost nothing. The style's normal text
        /// colour is forced to white and left that way, so the tint c set through GUI.contentColor
        /// is the colour that shows. The previous content colour is restored afterwards.
        /// </summary>
        static void Label(Rect r, string t, GUIStyle st, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            var was = GUI.contentColor; GUI.contentColor = c;
            st.normal.textColor = Color.white;
            UIKit.Label(r, t, st);
            GUI.contentColor = was;
        }
        /// <summary>
        /// Draws two offset copies in near-black ink, one down-right and one up-left, then the real
        /// text on top. The offset is at least 1 px, so Scale 2 gives 1.2 px. Ink alpha is scaled
        /// by c.a, so fading text fades its outline with it.
        /// </summary>
        static void OutLabel(Rect r, string t, GUIStyle st, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            float o = Mathf.Max(1f, UIKit.Scale * 0.6f);
            var ink = new Color(0.02f, 0.03f, 0.08f, 0.92f * c.a);
            Label(new Rect(r.x + o, r.y + o, r.width, r.height), t, st, ink);
            Label(new Rect(r.x - o, r.y - o, r.width, r.height), t, st, ink);
            Label(r, t, st, c);
        }
        /// <summary>
        /// Tints Unity's white texture through GUI.color to get a solid block, then restores the
        /// previous colour.
        /// </summary>
        static void Fill(Rect r, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            var was = GUI.color; GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = was;
        }
        /// <summary>
        /// Color is a struct, so this returns a changed copy and the caller's value is untouched.
        /// </summary>
        static Color A(Color c, float a) { c.a = a; return c; }
        static void Icon(Rect r, string name, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            var was = GUI.color; GUI.color = c;
            GUI.DrawTexture(r, UIKit.Icon(name));
            GUI.color = was;
        }

        /// <summary>
        /// Returns a slice of r whose width is a clamped fraction k of r, anchored to the left or
        /// right edge. With width 100 and k 0.3 from the right, x is xMax-30 and width is 30; k 1.4
        /// gives the full width.
        /// </summary>
        static Rect Part(Rect r, float k, bool fromRight) => fromRight
            ? new(r.xMax - r.width * Mathf.Clamp01(k), r.y, r.width * Mathf.Clamp01(k), r.height)
            : new(r.x, r.y, r.width * Mathf.Clamp01(k), r.height);

        /// <summary>
        /// Caches int-to-string conversions in _num so repeated numbers don't allocate each GUI
        /// pass. The cache stops growing at 4000 entries; later values are converted on every call.
        /// </summary>
        string N(int v)
        {
            if (!_num.TryGetValue(v, out var s)) { s = v.ToString(); if (_num.Count < 4000) _num[v] = s; }
            return s;
        }

        /// <summary>
        /// A square screen counts as portrait.
        /// </summary>
        static bool Land => Screen.width > Screen.height;

        /// <summary>
        /// The nested finally blocks run the HostEnd calls in reverse order of the HostBegin calls,
        /// even if drawing throws.
        /// </summary>
        void OnGUI()
        {
            NoticeCard.HostBegin();
            try { Buddies.UI.Guide.HostBegin(); try { OnGUIHosted(); } finally { Buddies.UI.Guide.HostEnd(); } }
            finally { NoticeCard.HostEnd(); }
        }

        void OnGUIHosted()
        {
            // Returning here skips UiPerf.Begin, so no End is recorded either.
            if (Studio.Clean) return;
            // Begin is paired with the End in the finally. Its label is built only when UiPerf.On:
            // the codex's own label while the card shows, otherwise one per mode.
            UiPerf.Begin();
            try
            {
            // Read before drawing, so a card opened during DrawGUI is drawn only from the next
            // pass.
            bool card = CodexSheet.Visible;
            if (!CodexSheet.Covering)
            {
                bool was = GUI.enabled;
                if (card) GUI.enabled = false;     // stand down under the card
                // The finally restores GUI.enabled even if drawing throws, so later GUI code is
                // not left disabled.
                try { DrawGUI(); }
                finally { GUI.enabled = was; }
            }
            if (card) CodexSheet.Draw();  // hosted input
            }
            finally { UiPerf.End(UiPerf.On ? (CodexSheet.Visible ? CodexSheet.PerfLabel : _mode == Mode.Lobby ? "arena/lobby" : _mode == Mode.Fight ? "arena/fight" : _mode == Mode.Result ? "arena/result" : "arena") : null); }
        }

        void DrawGUI()
        {
            float s = UIKit.Scale;
            Styles(s);
            var P = ArchiveTheme.P; var safe = Screen.safeArea;
            bool land = Land;
            // Every later enable is ANDed with this, so nothing here re-enables controls the
            // caller disabled.
            bool on = GUI.enabled;     // the caller's: off under the codex card
            float x = safe.x + 10f * s; float w = safe.width - 20f * s;
            // Screen.safeArea uses a bottom-left origin while IMGUI uses top-left, so the edges
            // are flipped. With height 2000 and safe yMax 1900, top is 100 plus a 6-scaled-px
            // margin.
            float top = Screen.height - safe.yMax + 6f * s;
            float bottom = Screen.height - safe.y - 8f * s;

            // Any non-empty _msg overrides every mode, leaving only the text and a back button;
            // plain loading shows "...".
            if (_mode == Mode.Loading || !string.IsNullOrEmpty(_msg))
            {
                Backdrop();
                Label(UiLayout.Place(UiSchema.ArenaLoading, new Rect(x, Screen.height * 0.35f, w, Screen.height * 0.30f), UiAnchor.Center), string.IsNullOrEmpty(_msg) ? "..." : _msg, _sMidCW, P.Ink);
                if (IconButton(new Rect(x, top, 34f * s, 34f * s), "back", P.Ink)) Leave();
                HudRectsSwap();
                return;
            }
            if (_mode == Mode.Lobby)
            {
                // The lobby is inert while any sheet, refusal, ladder or multiplayer flow is open,
                // so taps can't reach it through the overlay.
                GUI.enabled = on && !(_picker || _decksSheet || _doctrineSheet || _refusal != null || _ladderSheet || _mp != Mp.None);
                if (land) DrawLobbyLand(x, w, top, bottom, s, P); else DrawLobby(x, w, top, bottom, s, P);
                GUI.enabled = on;
                // The else-if order sets priority: multiplayer, ladder, picker, decks, then
                // doctrine. Only the first open sheet is drawn.
                if (_mp != Mp.None) DrawMpSheet(x, w, top, bottom, s, P, land);
                else if (_ladderSheet) DrawLadderSheet(x, w, top, bottom, s, P, land);
                else if (_picker) DrawPicker(x, w, top, bottom, s, P, land);
                else if (_decksSheet) DrawDecksSheet(x, w, top, bottom, s, P, land);
                else if (_doctrineSheet) DrawDoctrineSheet(x, w, top, bottom, s, P, land);
                if (_refusal != null) DrawRefusal(x, w, s, P, land);       // reasons after lockup
                // Drawn last in the lobby so it sits over every sheet.
                DrawBanner(x, w, top, s, P, land);
                HudRectsSwap();
                return;
            }

            // Fight + Result share the battle view.
            if (_rig != null) _rig.Fx.Text.Draw(_rig.MainCam, s);
            // True while the director waits for the player to choose, which also freezes the
            // battle controls underneath.
            bool pick = _mode == Mode.Fight && _rig != null && _rig.Dir.Choosing;
            GUI.enabled = on && !(_compare || _bench || pick || _confirmForfeit || _refusal != null);
            if (_mode == Mode.Fight && _rig != null)
            {
                if (land) DrawFightLand(x, w, top, bottom, s, P); else DrawFight(x, w, top, bottom, s, P);
            }
            // The result view shares the inert rule, so an open refusal also blocks it.
            if (_mode == Mode.Result) DrawResult(x, w, top, bottom, s, P, land);
            GUI.enabled = on;
            if (_mode == Mode.Fight && _rig != null)
            {
                // An open forfeit confirmation hides the pick sheet; forfeit is drawn as the top
                // layer below.
                if (pick && !_confirmForfeit)
                {
                    // A survival choice gets its own sheet; otherwise the bench sheet opens with
                    // its last argument true, while the voluntary _bench case below passes false.
                    if (_rig.Dir.ChoosingSurvival) DrawSurvivalSheet(x, w, s, P, land);
                    else DrawBenchSheet(x, w, top, bottom, s, P, land, true);
                }
                else if (_bench) DrawBenchSheet(x, w, top, bottom, s, P, land, false);
                else if (_compare) DrawCompare(x, w, top, bottom, s, P, land);
            }
            if (_refusal != null) DrawRefusal(x, w, s, P, land);       // after lockup
            if (_confirmForfeit) DrawForfeit(x, w, s, P, land);        // top layer
            // The banner is the last layer in the battle view as well, above the forfeit dialog.
            DrawBanner(x, w, top, s, P, land);
            HudRectsSwap();
        }

        void DrawBanner(float x, float w, float top, float s, Palette P, bool land)
        {
            if (_bannerT <= 0f || string.IsNullOrEmpty(_banner)) return;
            // OnGUI runs several events per frame, so the timer only counts down on Repaint.
            // Subtracting on every event would drain it several times too fast.
            _bannerT -= Time.unscaledDeltaTime * (Event.current.type == EventType.Repaint ? 1f : 0f);
            float bw = w * 0.84f; float bh = 34f * s;
            Rect pr = land ? new(x + w * 0.22f, top + 66f * s, w * 0.56f, bh)
                           : new(x + w * 0.08f, top + 96f * s, bw, bh);
            // wrap on the short side: two centred lines read calmer than one clipped one
            float innerw = pr.width - 24f * s;
            // One line is used if the unwrapped text fits. Otherwise the height grows to the
            // wrapped height, capped at three lines plus a 14-scaled-px pad, and never below bh.
            bool one = TextW(_sMidC, _banner) <= innerw;
            if (!one) pr.height = Mathf.Max(pr.height, Mathf.Min(TextH(_sMidCW, _banner, innerw), 3f * LineH(_sMidCW)) + 14f * s);
            Rect pl = UiLayout.Place(UiSchema.ArenaBanner, pr, UiAnchor.Top);
            DrawPanel(pl, A(P.Deep, 0.94f), P.Red, UiSchema.ArenaBanner, 10f, 2f, 6f, 0f);
            Label(new Rect(pl.x + 12f * s, pl.y, pl.width - 24f * s, pl.height), _banner, one ? _sMidC : _sMidCW, P.Ink);
        }

        /// <summary>
        /// Landscape fight layout: a back column on the left, plates on either side of a central
        /// round block, and a speed/auto column on the right. Move grid and cue sit at the bottom.
        /// </summary>
        void DrawFightLand(float x, float w, float top, float bottom, float s, Palette P)
        {
            var d = _rig.Dir;
            float head = 58f * s, backW = 50f * s, g = 8f * s, turnW = 124f * s;
            // Plates share the width left after two side columns, the round block and four gaps.
            // With w 1000 and s 1 each plate gets (1000-100-124-32)/2 = 372 px, and never less
            // than 150 scaled px.
            float plateW = Mathf.Max(150f * s, (w - 2f * backW - turnW - 4f * g) / 2f);
            Rect back = UiLayout.Place(UiSchema.ArenaBack, new Rect(x, top, backW, head), UiAnchor.TopLeft);
            DrawPanel(back, A(P.Surface, 0.78f), P.Border, UiSchema.ArenaBack, 12f, 2f, 0f, 2f);
            HudRect(back);
            // The press counts only if the Guide allows "arena.back". Replays leave at once; a
            // live battle asks for forfeit confirmation first.
            if (IconButton(new Rect(back.center.x - 17f * s, back.center.y - 17f * s, 34f * s, 34f * s), "back", P.Ink) && Buddies.UI.Guide.Allows("arena.back"))
            {
                Sfx.Play("back");
                if (_replaying) Leave(); else _confirmForfeit = true;
            }
            // Turn key: 38px round tap, plainly a control
            Rect key = UiLayout.Place(UiSchema.ArenaTurn, new Rect(back.center.x - 19f * s, back.yMax + 8f * s, 38f * s, 38f * s), UiAnchor.TopLeft);
            HudRect(key); TurnKey(key, P);
            // tag chip reads BELOW the control row (never overlaps UI)
            TagKey(new Rect(back.x, back.yMax + 54f * s, backW, 46f * s), d, s, P);

            int mine = Mine;
            // Side 0 is always drawn on the left and side 1 on the right. Mine only picks which
            // plate gets the own or rival panel schema.
            Rect pl = UiLayout.Place(mine == 0 ? UiSchema.ArenaPlateOwn : UiSchema.ArenaPlateRival, new Rect(back.xMax + g, top, plateW, head), UiAnchor.TopLeft);
            Rect pr = UiLayout.Place(mine == 1 ? UiSchema.ArenaPlateOwn : UiSchema.ArenaPlateRival, new Rect(x + w - backW - g - plateW, top, plateW, head), UiAnchor.TopRight);
            Plate(pl, 0, s, P, land: true, mirror: false);
            Plate(pr, 1, s, P, land: true, mirror: true);
            Rect rd = UiLayout.Place(UiSchema.ArenaRound, new Rect(x + w * 0.5f - turnW * 0.5f, top, turnW, head), UiAnchor.Top);
            DrawPanel(rd, A(P.Surface, 0.78f), P.Border, UiSchema.ArenaRound, 12f, 2f, 0f, 2f); HudRect(rd);
            RoundBlock(rd, d, s, P);
            Rect spd = new(x + w - backW, top, backW, head);
            // When layout is active, SpeedAuto registers its placed rects itself, so the raw
            // column is registered only otherwise.
            if (!UiLayout.Active) HudRect(spd);
            SpeedAuto(new Rect(spd.x, spd.y, backW, head * 0.5f - 2f * s),
                      new Rect(spd.x, spd.y + head * 0.5f + 2f * s, backW, head * 0.5f - 2f * s), d, P);

            // team pips + badges rows, names on top
            float y = pl.yMax + 4f * s;
            if (Guide.On) Guide.SceneTop = Mathf.Max(pl.yMax, pr.yMax) + 20f * s;
            // Pips appear when team 0 has more than one member or in survival mode.
            bool showPips = d.Plan.Team[0].Count > 1 || d.Plan.Def.Survival;
            if (showPips)
            {
                TeamStrip(new Rect(pl.x + 4f * s, y, pl.width - 8f * s, 10f * s), 0, s, P, false);
                TeamStrip(new Rect(pr.x + 4f * s, y, pr.width - 8f * s, 10f * s), 1, s, P, true);
                y += 14f * s;
            }
            Badges(new Rect(pl.x + 4f * s, y, pl.width - 8f * s, 16f * s), 0, s, P, false);
            Badges(new Rect(pr.x + 4f * s, y, pr.width - 8f * s, 16f * s), 1, s, P, true);

            Rect fin = UiLayout.Place(UiSchema.ArenaMoves, new Rect(x, bottom - FindSec * s, w, FindSec * s), UiAnchor.Bottom);
            // Cue priority: the live cue first, then a pulsing YOUR MOVE on a manual player turn.
            // Last comes a speed-up hint, shown only early: playing phase, not hurried, at most
            // two moves and fewer than 60 log lines.
            if (_live != null) LiveCue(UiLayout.Place(UiSchema.ArenaCue, new Rect(x, fin.y - 28f * s, w, 22f * s), UiAnchor.Bottom), d, s, P);
            else if (d.PlayerTurn && !d.Auto)
            {
                // Alpha swings between 0.1 and 1.0 at 4 radians per unscaled second, so it keeps
                // pulsing while the game is paused.
                float a = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 4f);
                var cr = UiLayout.Place(UiSchema.ArenaCue, new Rect(x, fin.y - 28f * s, w, 22f * s), UiAnchor.Bottom);
                if (Buddies.UI.Guide.On) Buddies.UI.Guide.Target("arena.yourmove", cr);
                Label(cr, "YOUR MOVE", _sBigC, A(P.Gold, a));
            }
            else if (d.Phase == Director.Phase.Playing && !d.Hurry && d.MoveCount <= 2 && _log.Count < 60)
                Label(UiLayout.Place(UiSchema.ArenaCue, new Rect(x, fin.y - 22f * s, w, 18f * s), UiAnchor.Bottom), "tap the arena to speed up", _sTinyC, A(P.Dim, 0.8f));
            DrawGrid(fin, 6, s, P, d);
        }

        /// <summary>
        /// Portrait fight layout: a top bar with back, turn key, round block and speed/auto chips,
        /// then the rival plate under it. The player's plate sits just above the bottom move block.
        /// </summary>
        void DrawFight(float x, float w, float top, float bottom, float s, Palette P)
        {
            var d = _rig.Dir;
            // top bar: 40px, icon-only (32 px) controls
            Rect topBar = UiLayout.Place(UiSchema.ArenaTopBar, new Rect(x, top, w, 40f * s), UiAnchor.Top);
            DrawPanel(topBar, A(P.Surface, 0.78f), P.Border, UiSchema.ArenaTopBar, 12f, 2f, 0f, 2f);
            HudRect(topBar);
            if (IconButton(new Rect(topBar.x + 4f * s, topBar.y + 4f * s, 32f * s, 32f * s), "back", P.Ink) && Buddies.UI.Guide.Allows("arena.back"))
            { Sfx.Play("back"); if (_replaying) Leave(); else _confirmForfeit = true; }
            Rect tk = UiLayout.Place(UiSchema.ArenaTurn, new Rect(topBar.x + 40f * s, topBar.y + 4f * s, 32f * s, 32f * s), UiAnchor.TopLeft);
            if (UiLayout.Active) HudRect(tk);
            TurnKey(tk, P);   // 32px round; tag chip sits below at body left

            float cx = topBar.center.x;
            RoundBlockTall(UiLayout.Place(UiSchema.ArenaRound, new Rect(cx - HiddenPlateH * s, topBar.y, 140f * s, topBar.height), UiAnchor.Top), d, s, P);
            Rect hero = new(topBar.xMax - 58f * s, topBar.y + 6f * s, HeroH * s, 28f * s);
            Rect spd = new(hero.x - 46f * s, topBar.y + 6f * s, 40f * s, 28f * s);
            SpeedAuto(spd, hero, d, P);

            // hero plates: name -> bar -> chips with a strong scrim
            int mine = Mine;
            Rect topP = UiLayout.Place(UiSchema.ArenaPlateRival, new Rect(x, topBar.yMax + 6f * s, w, 62f * s), UiAnchor.Top);
            // The rival is always the side opposite Mine, so the top plate is theirs whichever
            // index the player holds.
            Plate(topP, 1 - mine, s, P, land: false, mirror: false);

            // fin block bottom: [plate][status][grid9]
            float finH = 124f * s + 6f * s;
            Rect fin = UiLayout.Place(UiSchema.ArenaMoves, new Rect(x, bottom - finH, w, finH), UiAnchor.Bottom);
            // Stacked upward from the bottom: the move block, an 8-scaled-px gap, then the
            // player's plate.
            Rect bot = UiLayout.Place(UiSchema.ArenaPlateOwn, new Rect(x, fin.y - 8f * s - 62f * s, w, 62f * s), UiAnchor.Bottom);
            Plate(bot, mine, s, P, land: false, mirror: false);
            bool showPips = d.Plan.Team[0].Count > 1 || d.Plan.Def.Survival;
            if (showPips)
            {
                TeamStrip(new Rect(topP.x + 10f * s, topP.yMax + 4f * s, topP.width - 20f * s, 10f * s), 1 - mine, s, P, false);
                // The rival strip sits under its plate and the player's strip just above its
                // plate, so both face the arena centre.
                TeamStrip(new Rect(bot.x + 10f * s, bot.y - 14f * s, bot.width - 20f * s, 10f * s), mine, s, P, false);
            }
            if (Buddies.UI.Guide.On) Buddies.UI.Guide.SceneTop = showPips ? topP.yMax + 14f * s : topP.yMax;
            // The tag chip and cues rise by the strip height when pips are shown, so they never
            // overlap them.
            float tagY = bot.y - (showPips ? 14f * s : 0f);
            TagKey(new Rect(x, tagY - 36f * s, 96f * s, 32f * s), d, s, P);
            if (_live != null) LiveCue(UiLayout.Place(UiSchema.ArenaCue, new Rect(x, tagY - ZoneHead * s, w, 22f * s), UiAnchor.Bottom), d, s, P);
            else if (d.PlayerTurn && !d.Auto)
            {
                float a = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 4f);
                var ycr = UiLayout.Place(UiSchema.ArenaCue, new Rect(x, tagY - ZoneHead * s, w, 22f * s), UiAnchor.Bottom);
                if (Buddies.UI.Guide.On) Buddies.UI.Guide.Target("arena.yourmove", ycr);
                Label(ycr, "YOUR MOVE", _sBigC, A(P.Gold, a));
            }
            else if (d.Phase == Director.Phase.Playing && !d.Hurry && d.MoveCount <= 2 && _log.Count < 60)
                Label(UiLayout.Place(UiSchema.ArenaCue, new Rect(x, tagY - 22f * s, w, 18f * s), UiAnchor.Bottom), "tap the arena to speed up", _sTinyC, A(P.Dim, 0.8f));
            DrawGrid(fin, 3, s, P, d);
        }

        // Speed + Auto as the SAME small chips (small must look small).
        void SpeedAuto(Rect spd, Rect auto, Director.BattleDirector d, Palette P)
        {
            spd = UiLayout.Place(UiSchema.ArenaSpeed, spd, UiAnchor.TopRight);
            auto = UiLayout.Place(UiSchema.ArenaAuto, auto, UiAnchor.TopRight);
            if (UiLayout.Active) { HudRect(spd); HudRect(auto); }
            if (Guide.On) Guide.Target("arena.auto", auto);
            DrawPanel(spd, d.Speed > 1.5f ? A(P.Scene, 0.35f) : P.Deep, d.Speed > 1.5f ? P.Scene : P.Border, UiSchema.ArenaSpeed, 9f, 2f, 0f, 2f);
            Label(spd, d.Speed > 1.5f ? "2x" : "1x", _sMidC, P.Ink);
            if (Button(spd, "", GUIStyle.none)) { d.Speed = d.Speed > 1.5f ? 1f : 2f; Sfx.Play("toggle"); }
            // In replays or live play the auto chip becomes a non-interactive status badge: gold
            // LIVE, or blue SPEC when _spec is set, else REPLAY.
            if (_replaying || _live != null)
            {
                // The border pulses between alpha 0.2 and 1.0.
                float a = 0.6f + 0.4f * Mathf.Sin(Time.unscaledTime * 3f);
                var col = _live != null ? P.Gold : P.Blue;
                DrawPanel(auto, A(col, 0.25f), A(col, a), UiSchema.ArenaAuto, 9f, 2f, 0f, 2f);
                Label(auto, _live != null ? "LIVE" : (_spec != null ? "SPEC" : "REPLAY"), _sTinyC, P.Ink);
            }
            else
            {
                DrawPanel(auto, d.Auto ? A(P.Gold, 0.35f) : P.Deep, d.Auto ? P.Gold : P.Border, UiSchema.ArenaAuto, 9f, 2f, 0f, 2f);
                Label(auto, "AUTO", _sMidC, d.Auto ? P.Gold : P.Ink);
                if (Button(auto, "", GUIStyle.none) && Buddies.UI.Guide.Allows("arena.auto")) { d.Auto = !d.Auto; Sfx.Play("toggle"); }
            }
        }

        void Pip(Rect r, bool on, Color c, Palette P)
        {
            r = UiLayout.Place(UiSchema.ArenaPip, r, UiAnchor.TopLeft);
            // Lit pips use the given colour for fill and border; unlit ones get a dark fill and
            // the plain border.
            DrawPanel(r, on ? c : A(P.Deep, 0.9f), on ? c : P.Border, UiSchema.ArenaPip, r.width * 0.5f / UIKit.Scale, 1.5f, on ? 4 : 0, 0f);
        }

        /// <summary>
        /// Known keys map to short labels; any other key is shown upper-cased with invariant
        /// culture.
        /// </summary>
        static string StatusShort(string k) => k switch
        {
            "burn" => "BURN", "freeze" => "FREEZE", "poison" => "POISON", "stun" => "STUN", "shock" => "SHOCK",
            "void_drain" => "DRAIN", "atk_up" => "ATK UP", "def_down" => "DEF DOWN", "jam" => "JAM",
            _ => k.ToUpperInvariant()
        };

        string PlateName(int side, Entity e)
        {
            // cached per entity: Upper(e) on every OnGUI call would allocate.
            if (!ReferenceEquals(_plateE[side], e)) { _plateE[side] = e; _plateN[side] = BuddyName.Upper(e); }
            return _plateN[side];
        }

        void Plate(Rect r, int side, float s, Palette P, bool land, bool mirror)
        {
            var d = _rig.Dir; var e = d.E[side];
            Color rar = ArchiveTheme.Rarity(e.Rarity);
            int mn = Mine;
            Color teamCol = side == mn ? P.Green : P.Red;
            DrawPanel(r, A(P.Surface, 0.86f), A(teamCol, 0.9f), side == mn ? UiSchema.ArenaPlateOwn : UiSchema.ArenaPlateRival, 12f, 2.5f, 0f, 3f);
            HudRect(r);
            // The whole plate is an invisible button that opens the compare view; the labels drawn
            // after it don't block the tap.
            if (Button(r, "", GUIStyle.none)) { _compare = true; Sfx.Play("toggle"); }
            float pad = r.x + 10f * s; float iw = r.width - 20f * s;
            // If the player holds side 1 or the match is live, sides read YOU and the rival.
            // Otherwise side 0 shows WhoMine() and side 1 shows the rival, or a THINK frame while
            // side 1 is thinking. That frame steps three times a second through indices 0 to 2.
            string pilot = (mn == 1 || _live != null) ? (side == mn ? "YOU" : _whoRival)
                : (side == 0 ? WhoMine() : (d.Phase == Director.Phase.Think && d.St?.CurrentActorIndex == 1 ? THINK[(int)(Time.unscaledTime * 3f) % 3] : _whoRival));
            string trait = Passives.Of(e).Label.ToUpperInvariant();
            // The trait chip is sized to its text plus padding, kept between 60 and 150 scaled px.
            float traitW = Mathf.Clamp(TextW(_sTinyC, trait) + 12f * s, 60f * s, 150f * s);
            if (!land)
            {
                // ONE row :: trait (far) - name (center) - pilot (near)
                var tPanel = side == mn ? UiSchema.ArenaChipOwn : UiSchema.ArenaChipRival;
                Rect tRaw = new(r.xMax - 10f * s - traitW, r.y + 6f * s, traitW, 16f * s);
                Rect tr = UiLayout.Place(tPanel, tRaw, UiAnchor.TopRight);
                DrawPanel(tr, A(P.Deep, 0.9f), A(P.Teal, 0.8f), tPanel, 7f, 1.5f, 0f, 0f);
                Label(tr, trait, _sTinyC, P.Teal);
                // Pilot width is capped at 104 scaled px, and the name takes the space left of it
                // down to a 40-scaled-px minimum.
                float pilotW = Mathf.Min(104f * s, TextW(_sTinyR, pilot) + 4f * s);
                Rect pr = new(tr.x - 6f * s - pilotW, r.y + 6f * s, pilotW, 16f * s);
                Label(pr, pilot, _sTinyR, P.Dim);
                FitLabel(new Rect(pad, r.y + 4f * s, Mathf.Max(40f * s, pr.x - 8f * s - pad), 20f * s), PlateName(side, e), _sName, rar);
                Rect bar = new(pad, r.y + LiveGateSec * s, iw, 13f * s);
                HpBar(bar, side, teamCol, P, false);
                Rect er = new(pad, bar.yMax + 5f * s, iw * 0.62f, 6f * s);
                EnBar(er, side, P, false);
                // The value read from d.En is clamped to 0..100 and rounded before display.
                Label(new Rect(er.xMax + 4f * s, er.y - 5f * s, 40f * s, 16f * s), EnStr(side, Mathf.RoundToInt(Mathf.Clamp(d.En[side], 0, 100))), _sTiny, P.Gold);
                Badges(new Rect(er.xMax + 44f * s, er.y - 5f * s, r.xMax - LiveTurnSec * s - (er.xMax + 44f * s), 15f * s), side, s, P, false);
                return;
            }
            // name far side (mirrored on the left column) + pilot as a given
            float nameW = Mathf.Min(96f * s, iw * 0.34f);
            // Mirroring swaps name and pilot, so the name always sits on the outer edge of the
            // plate.
            Rect nameR = mirror ? new(pad + nameW + 6f * s, r.y + 4f * s, iw - nameW - 6f * s, 20f * s) : new(pad, r.y + 4f * s, iw - nameW - 6f * s, 20f * s);
            Rect pilotR = mirror ? new(pad, r.y + 6f * s, nameW, 16f * s) : new(pad + iw - nameW, r.y + 6f * s, nameW, 16f * s);
            FitLabel(nameR, PlateName(side, e), mirror ? _sNameR : _sName, rar);
            Label(pilotR, pilot, mirror ? _sTiny : _sTinyR, P.Dim);
            Rect hpR = new(pad, r.y + ZoneHead * s, iw, 13f * s);
            HpBar(hpR, side, teamCol, P, mirror);
            float en = iw * 0.4f;
            Rect er2 = mirror ? new(pad + iw - en, hpR.yMax + 7f * s, en, 6f * s) : new(pad, hpR.yMax + 7f * s, en, 6f * s);
            EnBar(er2, side, P, mirror);
            Label(mirror ? new Rect(er2.x - 44f * s, er2.y - 5f * s, 40f * s, 16f * s) : new Rect(er2.xMax + 4f * s, er2.y - 5f * s, 40f * s, 16f * s),
                EnStr(side, Mathf.RoundToInt(Mathf.Clamp(d.En[side], 0, 100))), mirror ? _sTinyR : _sTiny, P.Gold);
            // The trait chip shrinks to fit beside the energy bar, but never below 40 scaled px.
            float trW = Mathf.Min(traitW, Mathf.Max(40f * s, iw - en - 50f * s));
            var bdPanel = side == mn ? UiSchema.ArenaChipOwn : UiSchema.ArenaChipRival;
            Rect tRow = UiLayout.Place(bdPanel, mirror ? new Rect(pad, er2.y - 5f * s, trW, 15f * s) : new(pad + iw - trW, er2.y - 5f * s, trW, 15f * s),
                                       mirror ? UiAnchor.TopLeft : UiAnchor.TopRight);
            DrawPanel(tRow, A(P.Deep, 0.9f), A(P.Teal, 0.8f), bdPanel, 7f, 1.5f, 0f, 0f);
            Label(tRow, trait, _sTinyC, P.Teal);
        }
    }
}

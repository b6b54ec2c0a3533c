/*
 * Reads touch and mouse input each frame to zoom, pan or tap the arena camera, keeps small
 * per-frame and per-second caches that the IMGUI lobby reads on every repaint, and lays out the
 * round launcher lobby in a wide form and a stacked form. GestureTick gives each gesture an owner
 * when it starts: sheet, HUD or stage. Only a stage gesture moves the camera or reaches StageTap.
 * Both lobby layouts work from the top down: header, mode strip, rule card, then the deck and
 * rival blocks sized to fit above a fixed footer of wager and engage. Text-measuring helpers cache
 * their results, keyed on _stFor and UiLayout.Version, so repaints do not measure the same text
 * again.
 */
using System; using System.Collections; using System.Collections.Generic;
using System.Linq;
using Buddies.Core; using Buddies.Core.Pixels; using Buddies.Evolution.Pixels;
using Buddies.Scan; using Buddies.Data; using Buddies.Cards; using Buddies.Body; using Buddies.Habitat; using Buddies.Net;
using Buddies.UI; using Buddies.UI.Kit; using Buddies.Cards.Codex;
using Buddies.Arena.Kit;
using Buddies.Arena.Director;
using Phase = Buddies.Arena.Director.Phase;
using UnityEngine; using UnityEngine.InputSystem; using UnityEngine.InputSystem.Controls;

namespace Buddies.Arena {
 public sealed partial class ArenaScreen : MonoBehaviour {
  void GestureTick() {
   int active = 0; Vector2 p0 = default, p1 = default;
   Touchscreen ts = Touchscreen.current;
   // Only the first two pressed touches have their positions kept, but active counts every pressed
   // touch.
   if (ts != null) foreach (TouchControl t in ts.touches) { if (!t.press.isPressed) continue;
    if (active == 0) p0 = t.position.ReadValue(); else if (active == 1) p1 = t.position.ReadValue(); active++; }
   Mouse mo = Mouse.current;
   if (active == 0 && mo != null) {
    float sc = mo.scroll.ReadValue().y;
    // Scroll zoom factor is 1.1^(sc/120), so sc = 120 gives 1.1 and sc = -120 gives about 0.909.
    // It is skipped while a sheet is open, over the HUD, or over guide input.
    if (Mathf.Abs(sc) > 0.01f && !SheetOpen && !InHud(mo.position.ReadValue())
     && !(Guide.On && Guide.OverInput(mo.position.ReadValue()))) _rig.Cam.Pinch(Mathf.Pow(1.1f, sc / 120f));
    // A held left button counts as a single finger, but only when no touch is pressed.
    if (mo.leftButton.isPressed) { p0 = mo.position.ReadValue(); active = 1; }
   }
   // On release, the gesture is a tap when the stage owned it, it never passed the move threshold,
   // and it lasted under 0.35 unscaled seconds. Owner and pinch distance then reset for the next
   // gesture.
   if (active == 0) {
    if (_owner == Owner.Stage && !_gMoved && Time.unscaledTime - _gT0 < 0.35f) StageTap();
    _owner = Owner.None; _pinchD = 0f; return;
   }
   // The owner is chosen once, on the first pressed frame, and kept until release, so a drag that
   // starts on the HUD never pans the camera even after it moves over the stage.
   if (_owner == Owner.None) {
    if (SheetOpen) _owner = Owner.Sheet;
    else if (InHud(p0) || (active > 1 && InHud(p1))) _owner = Owner.Hud;
    else if (NoticeCard.OverInput(p0) || (Guide.On && (Guide.OverInput(p0) || (active > 1 && Guide.OverInput(p1))))) _owner = Owner.Hud;
    else _owner = Owner.Stage;
    // Origin, last position and start time are captured per gesture; the tap test and the drag
    // threshold depend on them.
    _gLast = _g0 = p0; _gT0 = Time.unscaledTime; _gMoved = false; _pinchD = 0f;
   }
   if (_owner != Owner.Stage) return;
   // Pinch scales by the ratio of the current finger distance to last frame's. The first
   // two-finger frame only records the distance because _pinchD is 0. For example, 200 to 220
   // gives Pinch(1.1). It also marks the gesture as moved so the release is not read as a tap.
   if (active >= 2) {
    float d = (p0 - p1).magnitude;
    if (_pinchD > 1f && d > 1f) _rig.Cam.Pinch(d / _pinchD);
    _pinchD = d; _gMoved = true; return;
   }
   // Cleared so that going back to two fingers starts a fresh ratio rather than comparing against
   // a stale distance.
   _pinchD = 0f;
   Vector2 step = p0 - _gLast; _gLast = p0;
   // Drag starts only after the finger has moved more than 12 scaled pixels from the origin, and
   // once set it stays set. Earlier steps still update _gLast, so the camera does not jump by the
   // threshold distance.
   if ((p0 - _g0).magnitude > 12f * UIKit.Scale) _gMoved = true;
   // Steps are normalised by screen size: a full-width swipe drags 70 units and a full-height
   // swipe drags 30, with y flipped. Max(1, ...) keeps a zero screen size from dividing by zero.
   if (_gMoved) _rig.Cam.Drag(step.x / Mathf.Max(1, Screen.width) * 70f, -step.y / Mathf.Max(1, Screen.height) * 30f);
  }

  void StageTap() {
   BattleDirector D = _rig.Dir;
   // Phases other than these four ignore the tap.
   if (D.Phase == Phase.Intro) D.SkipIntro();
   else if (D.Phase == Phase.Playing || D.Phase == Phase.Swap || D.Phase == Phase.Transition) D.Hurry = true;
  }

  /// <summary>
  /// -1 and null mark both caches as unknown, so the next DecksCount or DecksList call reloads from
  /// the store.
  /// </summary>
  void DecksChanged() { _decksN = -1; _decksList = null; }
  /// <summary>
  /// The count has its own cache and is filled from its own ArenaDecks call, not from _decksList.
  /// </summary>
  int DecksCount() { return _decksN >= 0 ? _decksN : (_decksN = _store.ArenaDecks().Count); }
  List<ArenaDeckRow> DecksList() { return _decksList ?? (_decksList = _store.ArenaDecks()); }
  // Cached: IMGUI re-enters these every repaint.
  int StimN(string k) {
   // Counts refresh at most once per unscaled second, and only for the first three entries of
   // Stims.All. A key not in Stims.All returns 0.
   if (Time.unscaledTime - _stimT > 1f) { _stimT = Time.unscaledTime;
    for (int i = 0; i < 3; i++) _stimN[i] = _store.StimCount(Stims.All[i]); }
   int ix = Array.IndexOf(Stims.All, k); return ix < 0 ? 0 : _stimN[ix];
  }
  int BitsNow() {
   // Bits are read from the store at most once per frame, however many times a repaint asks.
   if (_cacheFrame != Time.frameCount) { _cacheFrame = Time.frameCount; _bitsNow = _store.Bits; }
   return _bitsNow;
  }
  // Rival ink: red warmed toward gold so it stays apart from the teal YOUR SIDE ink.
  static Color RivalInk(Palette P) { return Color.Lerp(P.Red, P.Gold, 0.3f); }

  // === lobby layouts ===
  // Wide round launcher: deck and rival side by side, wager and engage along the foot.
  void DrawLobbyLand(float x, float w, float top, float bottom, float s, Palette P) {
   UIKit.Backdrop();
   // A zero-width header means the back button was pressed and Leave ran, so the rest of the lobby
   // is skipped this pass.
   Rect hdr = LobbyHeader(x, w, top, s, P);
   if (hdr.width <= 0f) return;
   float y = hdr.yMax + 6f * s;
   // In the wide form, all tiles share one row at most seven across, 38 scaled tall with 5 scaled
   // below.
   ModeStrip(new Rect(x, y, w, 38 * s), 7, s, P); y += 43f * s;
   y += RuleCard(new Rect(x, y, w, 0f), s, P) + 6f * s;
   float gap = 22f * s, colW = (w - gap) / 2; float x2 = x + colW + gap;
   float foot = 50f * s, footY = bottom - foot;
   float avail = footY - 6f * s - y;
   // My slot height is what is left after the deck block's fixed part, clamped to 56 to 96 scaled.
   // With s = 1 and avail = 300: 300 - DeckNeed(1, 0) = 188, clamped to 96, and deckH = min(300,
   // 208) = 208.
   float mySlot = Mathf.Clamp(avail - DeckNeed(1, 0f, s), 56f * s, 96f * s);
   float deckH = Mathf.Min(avail, DeckNeed(1, mySlot, s));
   DeckBlock(new Rect(x, y, colW, deckH), 8, mySlot, s, P);
   // The rival card only shows when it leaves enough room.
   float needC = RivalNeed(0f, false, s);
   // When the card shows, 16 scaled is taken back from the rival slot for its extra strip, and the
   // slot is clamped to 56 to 128 scaled.
   bool card = avail - needC >= 116f * s;
   float rivSlot = Mathf.Clamp(avail - needC - (card ? 16f * s : 0f), 56f * s, 128f * s);
   float rivH = Mathf.Min(avail, RivalNeed(rivSlot, card, s));
   RivalBlock(new Rect(x2, y, colW, rivH), rivSlot, card, s, P);
   // No line rect is passed, so this draws the narrow chip centred in the column gap, without side
   // rules.
   VsBadge(new Vector2(x + colW + gap * 0.5f, y + 21f * s), Rect.zero, s, P);
   Wager(new Rect(x, footY, colW, foot - 2f * s), s, P);
   EngageButton(new Rect(x2, footY, colW, foot - 2f * s), s, P);
  }

  // Round launcher: same-width stacked cards. The picker keeps its
  // four-per-row look - height is shed instead: the rival card first, then
  // lighter slots. Engage always sits in the same place.
  void DrawLobby(float x, float w, float top, float bottom, float s, Palette P) {
   UIKit.Backdrop();
   Rect hdr = LobbyHeader(x, w, top, s, P);
   if (hdr.width <= 0f) return;
   float y = hdr.yMax + 6f * s;
   ModeStrip(new Rect(x, y, w, 80 * s), 4, s, P); y += 86f * s;
   y += RuleCard(new Rect(x, y, w, 0f), s, P) + 8f * s;
   // The footer stacks from the bottom: engage 50, a 6 gap, then wager 48. footY is the wager's
   // top.
   float foot = 48f * s, engH = 50f * s, footY = bottom - engH - 6f * s - foot;
   float avail = footY - 8f * s - y;
   float vs = 24f * s;
   // Caps up to 5 stay in one row; larger caps wrap at four, so cap 6 gives 2 rows. The cap is
   // treated as at least 1.
   int cap = Mathf.Max(1, _def.Cap), perRow = cap <= 5 ? cap : 4;
   int rows = (cap + perRow - 1) / perRow;
   float slot = (rows > 1 ? 76 : 84) * s, rivH = 100f * s;
   bool card = true, season = RivalUsesCard;
   // Slack is the height left once the deck, the VS strip and a full rival with its card are all
   // placed.
   float slack = avail - DeckNeed(rows, slot, s) - vs - RivalNeed(rivH, true, s);
   if (slack >= 0) {
    // A surplus first grows the slots by half the slack per row, capped at 24 scaled. With slack
    // 100 and 2 rows, g = 24, leaving 52. What remains can grow the rival card by up to 28 when it
    // uses a card.
    float g = Mathf.Min(slack * 0.5f / rows, 24f * s);
    slot += g; slack -= g * rows;
    if (season) rivH += Mathf.Min(slack, 28f * s);
   } else {
    // A shortfall is shed in order: the card strip (16 scaled) unless the rival is hidden, then
    // the rival card down to 72 scaled, then the slots down to 60 scaled. Anything still short
    // after that is not absorbed.
    if (!RivalHiddenNow) { card = false; slack += 16f * s; }
    if (slack < 0 && season) { float g = Mathf.Min(-slack, rivH - 72f * s); rivH -= g; slack += g; }
    if (slack < 0) slot -= Mathf.Min(-slack / rows, slot - 60f * s);
   }
   // Deck height is recomputed from the adjusted slot so the VS strip and the rival block start
   // just below it.
   float deckH = DeckNeed(rows, slot, s);
   DeckBlock(new Rect(x, y, w, deckH), perRow, slot, s, P);
   y += deckH;
   VsBadge(new Vector2(x + w * 0.5f, y + vs * 0.5f), new Rect(x, y, w, vs), s, P);
   y += vs;
   RivalBlock(new Rect(x, y, w, RivalNeed(rivH, card, s)), rivH, card, s, P);
   Wager(new Rect(x, footY, w, foot), s, P);
   EngageButton(new Rect(x, bottom - engH, w, engH), s, P);
  }

  // Tinted plate for one zone, its name boxed in the top-left corner.
  // Returns the label's right edge, where the title row may start.
  float ZonePlate(Rect r, UiPanel panel, Color ink, string name, float nameW, float s, Palette P) {
   // The plate fill is the surface colour tinted 12% toward the zone ink.
   UIKit.DrawPanel(r, A(Color.Lerp(P.Surface, ink, 0.12f), 0.93f), A(ink, 0.85f), panel, 12f, 2, 4, 2);
   // The name tag is the measured name width plus 16 scaled, 22 scaled tall, and sits 10 scaled
   // below the plate top.
   Rect tag = new Rect(r.x + 8 * s, r.y + 8 * s + 2f * s, nameW + 16 * s, 22 * s);
   UIKit.DrawPanel(tag, A(ink, 0.24f), A(ink, 0.7f), 8f, 1.5f, 0, 0);
   Label(tag, name, _sMidC, ink);
   return tag.xMax;
  }

  // VS chip; with a line rect it also draws the teal and rival rules either side.
  void VsBadge(Vector2 c, Rect line, float s, Palette P) {
   // It only paints and takes no input, so it returns early for every event except repaint.
   if (Event.current.type != EventType.Repaint) return;
   // With a line rect the chip widens to 44 scaled. The rules run from 18 scaled inside the rect
   // to 6 scaled short of the chip, teal on the left and rival ink on the right.
   float bw = (line.width > 0f ? 44 : 34) * s;
   Rect b = new Rect(c.x - bw * 0.5f, c.y - 11f * s, bw, 22f * s);
   if (line.width > 0f) {
    float l0 = line.x + 18f * s, r0 = b.xMax + 6f * s;
    Fill(new Rect(l0, c.y - 0.75f * s, b.x - 6f * s - l0, 1.5f * s), A(P.Teal, 0.55f));
    Fill(new Rect(r0, c.y - 0.75f * s, line.xMax - 18f * s - r0, 1.5f * s), A(RivalInk(P), 0.55f));
   }
   UIKit.DrawPanel(b, A(P.Deep, 0.96f), A(P.Ink, 0.45f), 10f, 1.5f, 0f, 0f);
   Label(b, "VS", _sMidC, P.Ink);
  }

  void ZoneWidths() {
   // Zone name widths are measured again only when _stFor or the layout version changes.
   if (_zoneFor == _stFor && _zoneVer == UiLayout.Version) return;
   _zoneFor = _stFor; _zoneVer = UiLayout.Version;
   _zoneMineW = TextW(_sMidC, ZoneMine); _zoneRivalW = TextW(_sMidC, ZoneRival);
  }

  /// <summary>
  /// Fixed 112 scaled plus every slot row plus a 6 scaled gap between rows. Two rows of 76 at s = 1
  /// need 112 + 152 + 6 = 270.
  /// </summary>
  static float DeckNeed(int rows, float slotH, float s) { return 112f * s + rows * slotH + (rows - 1) * 6 * s; }

  /// <summary>
  /// An online duel counts as hidden even when RivalHidden is false.
  /// </summary>
  bool RivalHiddenNow { get { return RivalHidden || (Online && _rivalKind == KDuel); } }
  /// <summary>
  /// A hidden rival still uses a card when it is a duel and DuelReady is true.
  /// </summary>
  bool RivalUsesCard { get { return !RivalHiddenNow || (_rivalKind == KDuel && DuelReady); } }

  float RivalNeed(float cardH, bool season, float s) {
   // Base 48 scaled, plus 32 online in the stacked form only. A hidden rival adds HiddenNeed in
   // place of the card, team row and season strip.
   float h = 48f * s + (Online && !Land ? 32f * s : 0f);
   if (RivalHiddenNow) return h + HiddenNeed(cardH, s);
   h += cardH + (_def.Cap > 1 ? 46f * s : 0f) + 20f * s;
   return season ? h + 16f * s : h;
  }

  Rect LobbyHeader(float x, float w, float top, float s, Palette P) {
   // Width is forced to at least 1 so that only the back press returns a zero-width rect.
   Rect h = UiLayout.Place(UiSchema.LobbyHeader, new Rect(x, top, w, 46f * s), UiAnchor.Center);
   if (h.width < 1f) h.width = 1f;
   UIKit.DrawPanel(h, A(P.Surface, 0.9f), P.Border, UiSchema.LobbyHeader, 12f, 2.5f, 0f, 3f);
   if (UIKit.IconButton(new Rect(h.x + 6f * s, h.y + 6f * s, 34f * s, 34f * s), "back", P.Ink)) {
    Sfx.Play("back"); Leave(); return default(Rect);
   }
   TurnKey(new Rect(h.x + 46f * s, h.y + 6f * s, 34f * s, 34f * s), P);
   Label(new Rect(h.x + 88f * s, h.y, 160f * s, h.height), "THE ARENA", _sBig, P.Ink);
   // The bits box is right-aligned, and the help button sits 40 scaled to its left.
   Rect bits = UiLayout.Place(UiSchema.LobbyBits, new Rect(h.xMax - 100f * s, h.y + 8f * s, 92f * s, 30f * s), UiAnchor.Right);
   if (UIKit.FitButton(new Rect(bits.x - 40f * s, h.y + 6f * s, 34f * s, 34f * s), "?", UIKit.Chip)) {
    Sfx.Play("toggle"); CodexSheet.Show("arena", "lobby");
   }
   // With a chip look set, the bits chip draws from a point inset 26 scaled into the box;
   // otherwise a plain gold panel shows the count through Jackpot.
   if (PageLooks.Chip.Length > 0)
    UIKit.BitsChip(new Rect(bits.x + 26f * s, bits.y, bits.width - 26f * s, bits.height), BitsNow(), PageLooks.Chip, true);
   else {
    UIKit.DrawPanel(bits, P.Deep, P.Gold, UiSchema.LobbyBits, 10f, 2f, 0f, 2f);
    Icon(new Rect(bits.x + 8f * s, bits.y + 6f * s, 18f * s, 18f * s), "bits", P.Gold);
    Jackpot.Target(bits);
    Label(new Rect(bits.x + 30f * s, bits.y, bits.width - 34f * s, bits.height), N(Jackpot.Shown(BitsNow())), _sMid, P.Gold);
   }
   return h;
  }

  // One tile per mode, perRow to a row; a gold dot marks a doctrine not yet won.
  void ModeStrip(Rect r, int perRow, float s, Palette P) {
   r = UiLayout.Place(UiSchema.LobbyModes, r, UiAnchor.Center);
   // Rows round up, and the row height is what is left after 4-scaled gaps between rows. A short
   // last row widens its tiles: 7 modes at 4 per row give a second row of 3 wider tiles.
   int n = Modes.All.Length, rows = (n + perRow - 1) / perRow;
   float gap = 6f * s, rh = (r.height - (rows - 1) * 4 * s) / rows;
   ModeFits(r.width, perRow, gap, s);
   for (int i = 0; i < n; i++) {
    int row = i / perRow, col = i % perRow, inRow = Mathf.Min(perRow, n - row * perRow);
    float cw = (r.width - (inRow - 1) * gap) / inRow;
    Rect c = new Rect(r.x + col * (cw + gap), r.y + row * (rh + 4f * s), cw, rh);
    ModeDef m = ModeDef.Of(Modes.All[i]);
    bool on = m.Key == _def.Key;
    UIKit.DrawPanel(c, on ? A(P.Scene, 0.32f) : A(P.Deep, 0.9f), on ? P.Scene : P.Border, UiSchema.LobbyModes, 9f, on ? 2.5f : 1.5f, on ? 6 : 0, 2f);
    Label(new Rect(c.x, c.y + 2f * s, c.width, rh * 0.52f), m.Label, _modeLblSt[i], on ? P.Ink : A(P.Ink, 0.8f));
    FitLabel(new Rect(c.x + 3f * s, c.y + rh * 0.5f, c.width - 6f * s, rh * 0.44f), _modeSub[i], _sTinyC, on ? P.Teal : P.Dim);
    if (m.Doctrine != null && !_won.Contains(m.Key))
     UIKit.DrawPanel(UiLayout.Place(UiSchema.LobbyModeDot, new Rect(c.xMax - 9f * s, c.y + 4f * s, 5f * s, 5f * s), UiAnchor.Right),
      P.Gold, P.Gold, UiSchema.LobbyModeDot, 2.5f, 0.5f, 3f, 0f);
    // The invisible button covers the whole tile and is drawn last. Clicking the selected tile
    // does nothing, and the guide can block any change.
    if (UIKit.Button(c, "", GUIStyle.none) && !on && Guide.Allows("arena.lobby.mode")) { SetMode(m.Key); Sfx.Play("toggle"); }
   }
  }

  // Picks label style and subtitle per tile; recomputed only when the strip changes.
  void ModeFits(float stripW, int perRow, float gap, float s) {
   // Cache key: strip width within 0.5, _stFor, tiles per row and layout version.
   if (Mathf.Abs(_modeFitW - stripW) < 0.5f && _modeFitSt == _stFor && _modeFitRow == perRow && _modeFitVer == UiLayout.Version) return;
   _modeFitW = stripW; _modeFitSt = _stFor; _modeFitRow = perRow; _modeFitVer = UiLayout.Version;
   int n = Modes.All.Length;
   for (int i = 0; i < n && i < _modeSub.Length; i++) {
    // This uses the same per-row count as ModeStrip so each tile is measured at the width it will
    // draw. Padding is 8 scaled. The label falls back to the tiny style and the subtitle to the
    // short text.
    int inRow = Mathf.Min(perRow, n - i / perRow * perRow);
    float room = (stripW - (inRow - 1) * gap) / inRow - 8f * s;
    ModeDef m = ModeDef.Of(Modes.All[i]);
    _modeLblSt[i] = TextW(_sMidC, m.Label) <= room ? _sMidC : _sTinyC;
    _modeSub[i] = TextW(_sTinyC, m.Sub) <= room ? m.Sub : m.Short;
   }
  }

  // The mode's rule, plus its doctrine note while that fits in two lines.
  float RuleCard(Rect r, float s, Palette P) {
   bool won = _won.Contains(_def.Key);
   float tw = r.width - 24f * s;
   // The cached text is rebuilt when the mode, won state, width, _stFor or layout version changes,
   // or when no text has been built yet.
   if (!ReferenceEquals(_ruleFor, _def) || _ruleWon != won || _ruleS == null || Mathf.Abs(_ruleW - tw) > 0.5f
    || _ruleStFor != _stFor || _ruleVer != UiLayout.Version) {
    _ruleFor = _def; _ruleWon = won; _ruleW = tw; _ruleStFor = _stFor; _ruleVer = UiLayout.Version;
    Doctrine d = Doctrines.Of(_def.Doctrine);
    string rule = _def.Rule;
    // The limit is two rule lines plus 1 pixel of tolerance.
    float twoLines = UIKit.LineH(_sRule) * 2f + 1f;
    _ruleSt = _sRule;
    // Fallback order: the full doctrine note, then a shorter note, then the rule alone, and
    // finally the dim style if even the rule wraps past two lines.
    _ruleS = d == null ? rule : rule + (won ? "   -   " + d.Name + " doctrine earned" : "   -   your first win earns the " + d.Name + " doctrine");
    if (d != null && UIKit.TextH(_sRule, _ruleS, tw) > twoLines) _ruleS = rule + (won ? "  -  " + d.Name + " earned" : "  -  first win: " + d.Name);
    if (UIKit.TextH(_sRule, _ruleS, tw) > twoLines) _ruleS = rule;
    if (UIKit.TextH(_sRule, _ruleS, tw) > twoLines) _ruleSt = _sDimC;
    _ruleH = Mathf.Max(16f * s, UIKit.TextH(_ruleSt, _ruleS, tw));
   }
   Rect c = UiLayout.Place(UiSchema.LobbyRule, new Rect(r.x, r.y, r.width, _ruleH + 10f * s), UiAnchor.Center);
   UIKit.DrawPanel(c, A(P.Deep, 0.88f), A(P.Scene, 0.5f), UiSchema.LobbyRule, 9f, 1.5f, 0f, 0f);
   Label(new Rect(c.x + 12f * s, c.y + 5f * s, c.width - 24f * s, c.height - 10f * s), _ruleS, _ruleSt, A(P.Ink, 0.92f));
   // Returns the card height including 10 scaled of padding so the caller can advance y.
   return _ruleH + 10f * s;
  }

  // YOUR SIDE: deck title and lock, the slots, saved decks and stims.
  void DeckBlock(Rect raw, int perRow, float sh, float s, Palette P) {
   Rect zone = UiLayout.Place(UiSchema.LobbyDeck, raw, UiAnchor.Left);
   // Widths must be current before ZonePlate sizes the name tag from them.
   ZoneWidths();
   float headL = ZonePlate(zone, UiSchema.LobbyDeck, P.Teal, ZoneMine, _zoneMineW, s, P);
   Rect b = new Rect(zone.x + 8 * s, zone.y + 8 * s, zone.width - 16 * s, zone.height - 16 * s);
   float y = b.y;
   int n = _def.Cap;
   SlotLabels();
   // The lock bar is 100 scaled wide and right-aligned; the deck title fits between the name tag
   // and the bar.
   Rect lock_ = UiLayout.Place(UiSchema.LobbyLock, new Rect(b.xMax - 100 * s, y + 2f * s, 100 * s, 22 * s), UiAnchor.Right);
   FitLabel(new Rect(headL + 8f * s, y, lock_.x - headL - 8f * s - 6f * s, ZoneHead * s), _deckTitle, _sSmall, P.Dim);
   // The lock bar shows its state: green and DECK LOCKED when on.
   UIKit.DrawPanel(lock_, _deckLock ? A(P.Green, 0.3f) : P.Deep, _deckLock ? P.Green : P.Border, UiSchema.LobbyLock, 8f, 1.5f, 0, 0);
   FitLabel(new Rect(lock_.x + 4f * s, lock_.y, lock_.width - 8f * s, lock_.height),
    _deckLock ? "DECK LOCKED" : "LOCK DECK", _sTinyC, _deckLock ? P.Green : P.Dim);
   // The whole bar is the button.
   if (UIKit.Button(lock_, "", GUIStyle.none) && Guide.Allows("arena.lobby.deck")) {
    // The toggle is saved as "1" or "0" under a store pref so it persists.
    _deckLock = !_deckLock; _store.SetPref("arena_deck_lock", _deckLock ? "1" : "0"); Sfx.Play(_deckLock ? "confirm" : "toggle");
   }
   y += 32f * s;
   // Slots wrap at perRow to a row.
   int perRow_ = Mathf.Min(perRow, Mathf.Max(1, n)), rows = (n + perRow_ - 1) / perRow_;
   float gap = 6 * s, wd = (b.width - (perRow_ - 1) * gap) / perRow_;
   // A one-buddy mode keeps its lone card narrow, with the hint beside it.
   if (n == 1) wd = Mathf.Min(wd, 150 * s);
   for (int i = 0; i < n; i++)
    DeckSlot(new Rect(b.x + (i % perRow_) * (wd + gap), y + (i / perRow_) * (sh + gap), wd, sh), i, s, P);
   if (n == 1) Label(new Rect(b.x + wd + 12 * s, y, b.width - wd - 12 * s, sh), DeckHint(), _sDim, P.Dim);
   y += rows * sh + (rows - 1) * gap + 6 * s;
   float half = Mathf.Min(136 * s, (b.width - 8 * s) / 2f);
   Rect sav = UiLayout.Place(UiSchema.LobbySaved, new Rect(b.x, y, half, ZoneHead * s), UiAnchor.Left);
   Rect svB = UiLayout.Place(UiSchema.LobbySave, new Rect(b.x + half + 8 * s, y, half, ZoneHead * s), UiAnchor.Left);
   // Opening the saved-decks sheet resets its scroll, stops the fling and clears the delete-arm
   // and rename ids.
   if (UIKit.FitButton(sav, HS(13, DecksCount()), UIKit.Btn) && Guide.Allows("arena.lobby.deck"))
    { _decksSheet = true; _pickY = 0f; _pickFling.Stop(); _delArm = _renameId = -1; Sfx.Play("toggle"); }
   if (UIKit.FitButton(svB, "SAVE DECK", UIKit.Btn) && Guide.Allows("arena.lobby.deck")) SaveCurrentDeck();
   // With several slots, the hint shows right of the save button only when at least 150 scaled is
   // free.
   if (n > 1 && b.xMax - svB.xMax - 8 * s >= 150f * s)
    Label(new Rect(svB.xMax + 8 * s, y - 2f * s, b.xMax - svB.xMax - 8 * s, LiveTurnSec * s), DeckHint(), _sDim, P.Dim);
   y += 32f * s;
   StimsAndDoctrine(new Rect(b.x, y, b.width, ZoneHead * s), s, P);
  }

  string DeckHint() {
   // The hint is rebuilt only when _pickVer changes. Checks run in priority order and the first
   // match wins.
   if (_hintVer == _pickVer && _hintS != null) return _hintS;
   _hintVer = _pickVer;
   if (_pick.Missing > 0) return _hintS = "not enough rested buddies for " + _def.Label + " - they recover in a few minutes";
   if (_pick.Ally.Any(a => a)) return _hintS = "you need more buddies - friendly helpers (ALLY) fill the empty slots";
   if (_def.Cap == 1) return _hintS = "tap the card to choose who fights";
   // Collects one passive key per picked seed for the synergy and duplicate checks.
   var keys = _pick.Seeds.Select(sd => Passives.Of(Ent(sd)).Key).ToList();
   Func<string, bool> has = k => keys.Contains(k);
   if (has("bulwark") && (has("lifesteal") || has("regen"))) return _hintS = "synergy: a tank + sustain keeps your lead standing";
   if (has("laststand") && (has("regen") || has("lifesteal"))) return _hintS = "synergy: ADRENALINE + healing - stay low, hit harder";
   if (has("thorns") && has("bulwark")) return _hintS = "synergy: RETALIATION + ARMOR punishes aggressive rivals";
   if (keys.Distinct().Count() < keys.Count) return _hintS = "two cards share a passive - mix roles to cover more";
   return _hintS = "an empty slot fills with a rested buddy (AUTO)";
  }
 }
}

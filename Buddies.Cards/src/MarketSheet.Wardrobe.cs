/*
 * Builds and draws the wardrobe half of the market sheet with Unity's immediate-mode GUI.
 * SnapshotWardrobe and SnapshotKind turn store and catalogue state into cached row objects, and
 * DrawWardrobe reads those rows on every GUI event to lay out the kind tabs and a grid of tiles.
 * During the grid pass it only records at most one listen, preview or action tap, then acts on it
 * after the loop. Buying takes two taps: a row shows "TAP AGAIN" while _armed matches its Arm key
 * within 3 seconds of _armedAt. Skipped controls are replaced by Hold calls so the sequence of
 * button calls stays the same between events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Buddies.Body;
using Buddies.Data;
using Buddies.Data.Market;
using Buddies.Net;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.Cards
{
    public static partial class MarketSheet
    {
        /// <summary>
        /// Draws one pack or offer card and returns true when its enabled action button is pressed.
        /// y always advances by the placed height plus an 8-unit gap, even when the card is culled.
        /// </summary>
        static bool PackCard(ref float y, float w, float vh, Row m, Palette P, CosItem piece)
        {
            float I = UIKit.Scale;
            float ch = PackH(m, w, P);
            bool doChange = false;
            Rect r0 = new Rect(0, y, w, ch);
            Rect c = UiLayout.Place(UiSchema.MarketRow, r0, UiAnchor.PressSink);
            // Painting and input only happen when the card overlaps the viewport with a 4-unit
            // margin; off-screen cards make no control calls at all.
            if (y + ch >= -4 * I && y <= vh + 4 * I)
            {
                bool paint = Event.current.type == EventType.Repaint;
                // The card reads as armed only if its Arm key is the last one armed and that was
                // under 3 seconds ago.
                bool armed = m.Arm != null && Time.unscaledTime - _armedAt < 3f && string.Equals(_armed, m.Arm);
                bool afford = _bits >= m.Price;
                // A Room of 0 means the purchase needs no slots. Otherwise it must fit under the
                // cap: with _count 18, Room 3 and _cap 20, the total is 21, so room is false and
                // the button is dimmed.
                bool room = m.Room == 0 || _count + m.Room <= _cap;
                bool go = m.Ok && afford && room;
                Color tone = m.Gold ? P.Gold : TabInk();

                // The action key is 124 by 44, inset 12 from the bottom-right corner of the placed
                // rect; the tags, price and listen key are positioned from it.
                Rect action = new Rect(c.xMax - 12 * I - 124 * I, c.yMax - 12 * I - 44 * I, 124 * I, 44 * I);

                if (paint)
                {
                    UIKit.DrawPanel(c, P.Deep, armed || m.Gold ? P.Gold : A(tone, 0.70f), UiSchema.MarketRow, 14, m.Gold ? 2.4f : 1.8f, m.Gold ? 8 : 3, 0);
                    // Swatch, art or icon, then the corner chip.
                    Rect art = new Rect(c.x + 12 * I, c.y + 12 * I, PORT_W * I, PORT_W * I);
                    // Exceptions from the Swatch hook are caught and logged, so one bad piece does
                    // not abort the whole repaint.
                    if (piece != null && MarketSheet.Swatch != null) { try { MarketSheet.Swatch(art, piece); } catch (Exception e) { Debug.LogWarning("[MARKET] swatch " + piece.Id + ": " + e.Message); } }
                    else if (m.ArtK >= 0) ArtPic(art, m, tone);
                    else
                    {
                        UIKit.DrawPanel(art, new Color(tone.r * 0.22f, tone.g * 0.22f, tone.b * 0.26f, 1), tone, 14, 1.8f, 4, 0);
                        Ico(art, m.Ico, m.IcoP, tone);
                    }
                    // With no chip, chipW stays 0, and the name line below keeps the full text
                    // width.
                    float chipW = m.ChipT != null ? PillW(m.ChipT) : 0;
                    if (m.ChipT != null) Pill(new Rect(c.xMax - 12 * I - chipW, c.y + 10 * I, chipW, 22 * I), m.ChipT, m.ChipC, true);

                    float tx = c.x + 80 * I, tw = c.width - 88 * I;
                    Fit(new Rect(tx, c.y + 12 * I, tw - (chipW > 0 ? chipW + 8 * I : 0), UIKit.LineH(_rowM)), m.Name, _rowM, PalCol(m, P));
                    string sub = SubOf(m, P);
                    Label(new Rect(tx, c.y + 16 * I + UIKit.LineH(_rowM), tw, H(_val, sub, tw)), sub, _val, m.Tint ? Color.white : P.Ink);

                    // The tag bar sits above the action key, stacked bottom-up: a 12 gap, the tag
                    // line, a 3 gap, then the 12-high bar.
                    float tagY = action.y - 10 * I - UIKit.LineH(_tagSt) - 3 * I - 12 * I;
                    Rect bar = new Rect(c.x + 12 * I, tagY, c.width - 24 * I, 12 * I);
                    Rect leftTag = new Rect(bar.x, bar.yMax + 3 * I, bar.width * 0.5f, UIKit.LineH(_tagSt));
                    Rect rightTag = new Rect(bar.center.x, bar.yMax + 3 * I, bar.width * 0.5f, UIKit.LineH(_tagSt));
                    // Bar 1 draws the fixed rarity scale with its two end labels; Bar 2 draws a
                    // meter filled to BarV, with the Have text on the right.
                    if (m.Bar == 1)
                    {
                        RarityBar(bar, P);
                        Fit(leftTag, "MOSTLY COMMON", _tagSt, CardFacts.RARC[0]);
                        Fit(rightTag, "RARE", _tagR, CardFacts.RARC[5]);
                    }
                    else if (m.Bar == 2) { Plain.Meter(bar, m.BarV, tone); Fit(leftTag, m.Tag == null && m.Ico == "grid" ? "FILLED" : "VALUE", _tagSt, P.Dim); if (m.Have != null) Fit(rightTag, m.Have, _tagR, Plain.INFO); }

                    // A price is shown only when there is no State pill. Its width shrinks by 46
                    // when the listen key sits left of the action.
                    if (m.State == null && m.PriceT != null)
                    {
                        float priceW = action.x - c.x - 24 * I - (m.Listen != null ? 46 * I : 0);
                        PriceTag(new Rect(c.x + 12 * I, action.y, priceW, UIKit.LineH(_price)), m.PriceT, afford, _price);
                        Rect note = new Rect(c.x + 12 * I, action.y + UIKit.LineH(_price), priceW, UIKit.LineH(_tagSt));
                        // Only one note is shown, in this priority: the Need text when
                        // unaffordable, then the no-room warning, then the Was text.
                        if (!afford && m.Need != null) Fit(note, m.Need, _tagSt, Plain.BAD);
                        else if (!room) Fit(note, "NO ROOM - BUY SLOTS IN THE SHOP", _tagSt, Plain.BAD);
                        else if (m.Was != null) Fit(note, m.Was, _tagSt, P.Dim);
                    }
                    if (m.Bar == 0 && m.Have != null) Fit(new Rect(c.x + 12 * I, action.y - UIKit.LineH(_tagSt) - 4 * I, c.width - 24 * I, UIKit.LineH(_tagSt)), m.Have, _tagSt, Plain.INFO);
                }
                // The guide target is registered on every event, not only on repaint, so it tracks
                // the action key wherever the card is visible.
                if (m.Tid != null) Guide.Target(m.Tid, action);

                // The listen button, left of the action.
                if (m.Listen != null)
                {
                    Rect listen = UiLayout.Place(UiSchema.MarketListen, new Rect(action.x - 46 * I, action.y + 3 * I, 38 * I, 38 * I), UiAnchor.PressSink);
                    bool on = Score.Listening(m.Listen);
                    ItemPreview.ListenKey(listen, on, on ? Score.ListenFrac : 0, P);
                    // A press during a drag is ignored; otherwise the pack is queued in _rowListen
                    // rather than toggled here.
                    if (UIKit.Button(listen, "", GUIStyle.none) && !_dragged) _rowListen = m.Listen;
                }

                // A State pill replaces the button outright. A purchasable row gets the primary
                // button, ORed into the return value; anything else gets a dimmed key.
                if (m.State != null) Pill(new Rect(action.x + 8 * I, action.y + 8 * I, action.width - 16 * I, action.height - 16 * I), m.State, StateCol(m.State), false);
                else if (go) doChange |= Btn(action, armed ? "TAP AGAIN" : m.Btn, UIKit.BtnPri);
                else DimKey(action, m.Btn);
            }
            // The placed height is used, not ch, so schema adjustments to the card size also shift
            // every following card.
            y += c.height + 8 * I;
            return doChange;
        }

        static void OpenPackNow(string pack, string name, string item)
        {
            // Online opens go through Nexus with a message built from the returned Purchase.
            // Offline opens require NexusReady and then use the local store.
            if (_online) Online(() => Nexus.OpenPack(pack, _day), (Purchase p) => name + ": " + Contents(p.Seeds.Count, p.Pieces.Count, p.Salvage), "market.bought", item);
            else
            {
                if (!NexusReady()) return;
                var r = _store.OpenPack(pack, DateTime.Now);
                // Salvage is Paid plus the pack price, floored at 0; for example Paid -420 with a
                // price of 500 reports 80 bits back. A result with Why set reports no salvage.
                Say(r, name + ": " + Contents(r.Seeds.Count, r.Pieces.Count, r.Why == null ? Math.Max(0, r.Paid + MarketRules.PackPrice(pack, _day)) : 0), "market.bought", item);
            }
        }

        /// <summary>
        /// Joins only the non-zero parts, for example (1, 3, 0) gives "1 BUDDY + 3 LOOKS", and all
        /// zeros give "EMPTY".
        /// </summary>
        static string Contents(int buddies, int pieces, int salvage)
        {
            var bits = new List<string>();
            if (buddies > 0) bits.Add(buddies + (buddies == 1 ? " BUDDY" : " BUDDIES"));
            if (pieces > 0) bits.Add(pieces + (pieces == 1 ? " LOOK" : " LOOKS"));
            if (salvage > 0) bits.Add("+" + N(salvage) + " BITS BACK");
            return bits.Count > 0 ? string.Join(" + ", bits.ToArray()) : "EMPTY";
        }

        static void OpenCacheNow(string tier, string name, string item)
        {
            // A cache message names only the first piece in the result, following the same online
            // and offline split as pack opening.
            if (_online) Online(() => Nexus.OpenCache(tier, _day), (Purchase p) => name + ": " + PieceName(p.Pieces.FirstOrDefault()), "market.bought", item);
            else
            {
                if (!NexusReady()) return;
                var r = _store.OpenCache(tier, DateTime.Now);
                Say(r, name + ": " + PieceName(r.Pieces.FirstOrDefault()), "market.bought", item);
            }
        }

        /// <summary>
        /// Gives "?" when Cosmetics.Of finds nothing. Otherwise the result looks like "NAME (FRAME,
        /// LIMITED)", with the kind uppercased and LIMITED added only for limited pieces.
        /// </summary>
        static string PieceName(string id) { var it = Cosmetics.Of(id); return it == null ? "?" : it.Name + " (" + it.Kind.ToUpperInvariant() + (it.Limited ? ", LIMITED" : "") + ")"; }

        static void SnapshotWardrobe()
        {
            // The saved kind is kept only if it is one of KINDS; an unknown or stale value falls
            // back to "frame".
            _kind = Array.IndexOf(KINDS, _store.Pref("wardrobe_kind", "frame")) >= 0 ? _store.Pref("wardrobe_kind", "frame") : "frame";
            _eq.Clear();
            // _eq is cleared and refilled so kinds that are no longer equipped drop out.
            foreach (var kv in _store.EquippedAll()) _eq[kv.Key] = kv.Value;
            string doctrine = _store.Pref("arena_doctrine", "");
            // The arena doctrine lives in its own preference and is merged in under the "doctrine"
            // kind with a "doctrine:" prefix. An empty preference removes the entry.
            if (doctrine.Length > 0) _eq["doctrine"] = "doctrine:" + doctrine; else _eq.Remove("doctrine");
            _owned = _store.OwnedWardrobePieces().Count;
            // SnapshotKind reads the _kind and _eq set above, so it must run after them.
            SnapshotKind();
            SnapshotPacks();
        }

        /// <summary>
        /// The shelf of the kind shown: every piece of it that is held (worn or not), what is on
        /// the shelf today, and the six base doctrines, which are won in the arena, not bought.
        /// The rows follow the catalogue's order; the head counts what is held.
        /// </summary>
        static void SnapshotKind()
        {
            _pieces.Clear();
            _pieceRows.Clear();
            _freeRow = null;
            DateTime today = DateTime.Now;
            string worn;
            // worn stays null when nothing of this kind is equipped, so no row is marked on.
            _eq.TryGetValue(_kind, out worn);
            int held = 0;
            foreach (CosItem it in Cosmetics.OfKind(_kind))
            {
                bool holds = _store.HoldsPiece(it.Id);
                // A piece counts as a base doctrine only when it is not held; held doctrines take
                // the normal held path.
                bool baseDoc = !holds && PieceGrants.IsBaseDoctrine(it.Id);
                // A piece that is neither held nor a base doctrine shows only while it is on the
                // shelf today.
                if (!holds && !baseDoc && !Cosmetics.OnShelf(it, today, _store.HoldsPiece)) continue;
                _pieces.Add(it);
                if (holds) held++;
                // A row can be worn only if it is held, so a stale equipped id for an unheld piece
                // shows nothing as worn.
                bool on = holds && worn == it.Id;
                var m = new PieceRow
                {
                    It = it, Holds = holds, On = on, BaseDoc = baseDoc,
                    InkCol = it.Col == null && (it.Palette == null || it.Palette.Length < 2),
                    Col = PieceCol(it, ArchiveTheme.P), Arm = "w:" + it.Id, Tid = Tid(it.Id)
                };
                if (holds)
                {
                    m.Btn = on ? "TAKE OFF" : "WEAR";
                    m.State = on ? "WORN NOW" : "YOURS";
                    m.ChipT = on ? "WORN" : Buddies.Data.Market.Wardrobe.IsFree(it.Id) ? "FREE" : "YOURS";
                    m.ChipC = on ? Plain.INFO : Plain.OKAY;
                    // _freeRow is the first held, free and unworn piece in catalogue order;
                    // DrawWardrobe points the "market.free" guide target at its key.
                    if (_freeRow == null && !on && Buddies.Data.Market.Wardrobe.IsFree(it.Id)) _freeRow = m;
                }
                else if (baseDoc)
                {
                    // BaseDoctrines and BaseDoctrineModes are parallel arrays, and baseDoc
                    // guarantees the id is found.
                    int d = Array.IndexOf(PieceGrants.BaseDoctrines, it.Id);
                    m.Btn = "WIN " + PieceGrants.BaseDoctrineModes[d].ToUpperInvariant() + " IN THE ARENA";
                    m.State = "WON IN THE ARENA";
                }
                else
                {
                    m.Btn = "BUY";
                    m.State = it.Limited ? "LIMITED - ON THE SHELF TODAY" : "ON THE SHELF";
                    // Only rows for sale get a price and a Need text; held and doctrine rows leave
                    // them null, and the tile then shows a chip instead.
                    m.PriceT = N(it.Cost);
                    m.Need = NeedOf(it.Cost);
                }
                _pieceRows.Add(m);
            }
            int ki = Array.IndexOf(KINDS, _kind);
            // The heading is the plural label for a listed kind, or the uppercased kind name
            // otherwise.
            _kindHead = ki >= 0 ? KIND_PL[ki] : _kind.ToUpperInvariant();
            // For example, 4 held out of 10 rows gives "4 held  -  6 more to find".
            _kindNote = held + " held  -  " + (_pieces.Count - held) + " more to find";
        }

        static void DrawWardrobe(ref float y, float w, float vh, float s, Palette P)
        {
            EventType ev = Event.current.type;
            bool paint = ev == EventType.Repaint;
            // holdAll covers non-repaint events while the preview is open, while the GUI is
            // disabled, or when the event is Used, Layout or Ignore. In those cases every grid
            // control becomes a Hold, so no tap is taken but the call count is unchanged.
            bool holdAll = !paint && (ItemPreview.Open || !GUI.enabled || ev == EventType.Used || ev == EventType.Layout || ev == EventType.Ignore);
            _wvh = vh;
            // The cover rects are computed only on repaint with the preview open. The flag passed
            // in says whether 0.3 seconds had passed since _shownAt as of the previous frame.
            // Unseen uses _wCa and _wCb to skip work hidden under the cover.
            _wCover = paint && ItemPreview.Open && ItemPreview.Cover(Time.unscaledTime - Time.unscaledDeltaTime - _shownAt >= 0.3f, P, out _wCa, out _wCb);
            Banner(ref y, w, P);

            float kh = 30 * s;
            // The estimated tab area is two rows of kh with one 5-unit gap between them.
            Rect est = new Rect(0, y, w, 2 * (kh + 5 * s) - 5 * s);
            Rect kinds = UiLayout.Place(UiSchema.MarketKinds, est, UiAnchor.PressSink);
            // Any extra placed height is split across the two rows; for example, 65 estimated and
            // 75 placed makes each tab 5 taller.
            kh += (kinds.height - est.height) / 2;
            // Seven columns share the width minus six 5-unit gaps.
            float kw = (kinds.width - 30 * s) / 7;
            GUIStyle tabOn = UIKit.TabOn, tab = UIKit.Tab;
            bool coloured = !holdAll && UiLayout.KB(UiSchema.MarketKindsColour);
            if (coloured) KindStyles(tab, tabOn, P);
            for (int i = 0; i < KINDS.Length; i++)
            {
                // Tab i goes to column i % 7 and row i / 7, so tab 9 lands at column 2 of the
                // second row.
                Rect kr = new Rect(kinds.x + i % 7 * (kw + 5 * s), kinds.y + i / 7 * (kh + 5 * s), kw, kh);
                if (i == KindTheme && Guide.On && kr.yMax >= 0 && kr.y <= vh) Guide.Target("market.kind.theme", kr);
                // The guide target above is set before culling so the guide can still find an
                // off-screen tab.
                if (holdAll || paint && Unseen(kr, 2 * s)) { Hold(); continue; }
                bool on = KINDS[i] == _kind;
                GUIStyle st = coloured ? (on ? _kOn[KIND_SELLENOR[i]] : _kOff[KIND_SELLENOR[i]]) : (on ? tabOn : tab);
                // A kind switch saves the preference, stops any audition, closes the preview and
                // rebuilds the rows before the next event reads them.
                if (UIKit.FitButton(kr, KIND_LBL[i], st) && !_dragged && KINDS[i] != _kind)
                {
                    _kind = KINDS[i];
                    _store.SetPref("wardrobe_kind", _kind);
                    EndListen();
                    ItemPreview.Hide();
                    SnapshotKind();
                    Play("toggle");
                }
            }
            // Two tab rows are always reserved, so the content below does not move with the number
            // of kinds.
            y += 2 * (kh + 5 * s) + 4 * s;
            Section(ref y, w, _kindHead, _kindNote, P);
            NoteT(ref y, w, KindNote(_kind), P);
            if (_pieceRows.Count == 0) NoteT(ref y, w, "Nothing of this kind in the shop today - LIMITED looks come and go every day, week and month.", P);

            bool music = _kind == "music";
            PieceRow act = null, look = null, hear = null;
            bool equip = false;
            bool bigArt = _kind == "frame" || _kind == "border" || _kind == "finish" || _kind == "wall" || _kind == "backdrop";
            float nameH = UIKit.LineH(_rowC);
            float now = Time.unscaledTime;
            float artMargin = (_kind == "chip" ? 10 : 3) * s;
            GUIStyle btn = holdAll ? null : UIKit.Btn, btnPri = holdAll ? null : UIKit.BtnPri;
            // Three columns are used from a width of 330 scaled units, otherwise two. At w 400 and
            // s 1 each tile is (400 - 12) / 3, about 129 wide.
            int cols = w >= 330 * s ? 3 : 2;
            float gap = 6 * s;
            float tw = (w - gap * (cols - 1)) / cols;
            // The art is capped so at least 12 units of padding remain on each side of the tile.
            float art = Mathf.Min(TILE_ART * s, tw - 24 * s);
            // The tile height is a fixed stack: top pad, art, gap, name, gap, 22-high chip, gap,
            // 36-high key and bottom pad.
            float th = 8 * s + art + 6 * s + nameH + 4 * s + 22 * s + 6 * s + 36 * s + 8 * s;
            // One placed height serves every row, so culling and the y advance need no per-tile
            // layout.
            float rowH = UiLayout.Place(UiSchema.MarketPiece, new Rect(0, 0, tw, th), UiAnchor.PressSink).height;
            for (int r = 0; r < _pieceRows.Count; r += cols)
            {
                bool near = y + rowH >= -4 * s && y <= vh + 4 * s;
                if (!near || holdAll)
                {
                    // Rows near the viewport still issue HoldRow calls during held events to match
                    // the calls the same rows make on repaint. Far rows issue none in any event.
                    if (near) for (int k = 0; k < cols && r + k < _pieceRows.Count; k++) HoldRow(_pieceRows[r + k], music);
                    y += rowH + gap;
                    continue;
                }
                for (int k = 0; k < cols && r + k < _pieceRows.Count; k++)
                {
                    PieceRow m = _pieceRows[r + k];
                    CosItem it = m.It;
                    Rect tile = UiLayout.Place(UiSchema.MarketPiece, new Rect(k * (tw + gap), y, tw, th), UiAnchor.PressSink);
                    Color ink = m.InkCol ? P.Ink : m.Col;
                    bool afford = _bits >= it.Cost;
                    if (paint && !Unseen(tile, 6 * s))
                    {
                        Color rim = m.On ? Plain.INFO : it.Limited && !m.Holds ? P.Gold : P.Line;
                        UIKit.DrawPanel(tile, m.On ? new Color(Plain.INFO.r * 0.12f, Plain.INFO.g * 0.12f, Plain.INFO.b * 0.16f, 1) : P.Deep, rim, UiSchema.MarketPiece, 12, m.On ? 2.6f : 1.5f, m.On ? 7 : 0, 0);
                    }
                    // Music swatches are left-aligned to leave room for the listen key on the
                    // right; other kinds are centred.
                    Rect sw = UiLayout.Place(UiSchema.MarketSwatch, new Rect(music ? tile.x + 8 * s : tile.center.x - art / 2, tile.y + 8 * s, art, art), UiAnchor.PressSink);
                    // Only small-art kinds are culled per swatch; large-art kinds always draw
                    // their swatch.
                    if (paint && !bigArt && Unseen(sw, artMargin)) Hold();
                    else
                    {
                        if (paint)
                        {
                            if (Swatch != null) { try { Swatch(sw, it); } catch (Exception e) { Debug.LogWarning("[MARKET] swatch " + it.Id + ": " + e.Message); } }
                            else UIKit.DrawPanel(sw, ink, A(P.Ink, 0.6f), UiSchema.MarketSwatch, 8, 1.5f, 0, 0);
                        }
                        // Tapping the swatch only records the row for preview; the preview opens
                        // after the loop.
                        if (UIKit.Button(sw, "", GUIStyle.none) && !_dragged) look = m;
                    }
                    if (music)
                    {
                        Rect lk = UiLayout.Place(UiSchema.MarketListen, new Rect(tile.xMax - 42 * s, tile.y + 8 * s + (art - 34 * s) / 2, 34 * s, 34 * s), UiAnchor.PressSink);
                        if (paint && Unseen(lk, 7 * s)) Hold();
                        else
                        {
                            if (paint) { bool on = Score.Listening(it.Val); ItemPreview.ListenKey(lk, on, on ? Score.ListenFrac : 0, P); }
                            if (UIKit.Button(lk, "", GUIStyle.none) && !_dragged) hear = m;
                        }
                    }
                    if (paint)
                    {
                        if (it.Limited && !m.Holds)
                        {
                            Rect chip = new Rect(tile.x + 5 * s, tile.y + 5 * s, 58 * s, 16 * s);
                            if (!Unseen(chip, s)) Pill(chip, "LIMITED", Plain.ACT, true);
                        }
                        Rect name = new Rect(tile.x + 6 * s, sw.yMax + 6 * s, tile.width - 12 * s, nameH);
                        if (!Unseen(name, s)) Fit(name, it.Name, _rowC, ink);
                        Rect tag = new Rect(tile.x + 8 * s, name.yMax + 4 * s, tile.width - 16 * s, 22 * s);
                        if (!Unseen(tag, s))
                        {
                            if (m.ChipT != null) Pill(tag, m.ChipT, m.ChipC, false);
                            else if (m.PriceT != null)
                            {
                                // The price pill is about 9.5 units per character plus 18, capped
                                // to the tag width, and centred.
                                float pw = Mathf.Min(tag.width, 18 * s + m.PriceT.Length * 9.5f * s);
                                PriceTag(new Rect(tag.center.x - pw / 2, tag.y, pw, tag.height), m.PriceT, afford, _rowM);
                            }
                        }
                    }
                    Rect key = new Rect(tile.x + 8 * s, tile.yMax - 44 * s, tile.width - 16 * s, 36 * s);
                    if (paint && m.Tid != null)
                    {
                        Guide.Target(m.Tid, key);
                        if (m == _freeRow) Guide.Target("market.free", key);
                    }
                    // These branches mirror HoldRow: held rows and rows for sale each make one
                    // button call, while doctrine rows draw only a label and make none.
                    bool hidden = paint && Unseen(key, 2 * s);
                    if (m.Holds)
                    {
                        if (hidden) Hold();
                        else if (Btn(key, m.Btn, m.On ? btn : btnPri)) { act = m; equip = true; }
                    }
                    else if (m.BaseDoc)
                    {
                        if (paint && !hidden) Fit(new Rect(key.x, key.y + 4 * s, key.width, key.height - 8 * s), m.Btn, _chipSt, P.Dim);
                    }
                    else if (hidden) Hold();
                    else if (!afford)
                    {
                        // An unaffordable row shows a disabled button with its Need text, and
                        // GUI.enabled is restored afterwards so later controls are not disabled.
                        bool was = GUI.enabled;
                        GUI.enabled = false;
                        Btn(key, m.Need ?? m.Btn, btn);
                        GUI.enabled = was;
                    }
                    else
                    {
                        bool armed = now - _armedAt < 3f && string.Equals(_armed, m.Arm);
                        // _bits is checked again when the tap happens, not only when the
                        // affordable branch was chosen.
                        if (Btn(key, armed ? "TAP AGAIN" : m.Btn, btnPri) && _bits >= it.Cost) act = m;
                    }
                }
                y += rowH + gap;
            }
            // At most one action runs per event, in priority order: listen, then preview, then
            // equip or buy.
            if (hear != null) { ToggleListen(hear.It.Val); return; }
            if (look != null) { OpenPreview(look); return; }
            if (act == null) return;
            // Equipping toggles: a worn row is taken off and any other held row is worn.
            if (equip) { EquipNow(act.It, !act.On); return; }
            // Purchase goes ahead only when Armed accepts the row's key; otherwise the tap only
            // arms the row.
            if (Armed(act.Arm, "TAP AGAIN TO BUY " + act.It.Name + " FOR " + N(act.It.Cost))) BuyPieceNow(act.It);
        }

        /// <summary>
        /// Sorts each wardrobe kind into one of four groups; kinds not named here fall into group
        /// 1.
        /// </summary>
        static int[] KindGroups()
        {
            string[] kinds = Buddies.Data.Market.Wardrobe.Kinds; var g = new int[kinds.Length];
            for (int i = 0; i < kinds.Length; i++)
                switch (kinds[i])
                {
                    case "frame": case "border": case "finish": g[i] = 0; break;
                    case "music": g[i] = 2; break;
                    case "title": case "badge": case "token": case "doctrine": g[i] = 3; break;
                    default: g[i] = 1; break;
                }
            return g;
        }

        static void KindStyles(GUIStyle tab, GUIStyle tabOn, Palette P)
        {
            int ver = UiLayout.Version;
            // The cache is warm when it was built from these same tab styles and this palette and
            // is populated. An unchanged layout version returns at once.
            bool warm = _kSrc == tab && _kSrcOn == tabOn && _kP == P && _kOff[0] != null;
            if (warm && _kVer == ver) return;
            _kVer = ver;
            // After a version bump, styles are rebuilt only if some kind colour actually differs
            // from the cached one.
            if (warm)
            {
                bool moved = false;
                for (int i = 0; i < KIND_COL.Length; i++)
                    if (UiLayout.KC(KIND_COL[i]) != _kCol[i]) { moved = true; break; }
                if (!moved) return;
            }
            _kSrc = tab; _kSrcOn = tabOn; _kP = P;
            // The press offset is the lip capped at 1 before scaling, so pressed tabs sink at most
            // one scaled unit.
            float s = UIKit.Scale, lip = UiLayout.Sz(UiSchema.HouseBtnLip, 3), bw = UiLayout.Sz(UiSchema.HouseBtnBorder, 2.5f) * s, rad = UiLayout.Sz(UiSchema.HouseBtnRadius, 10) * s, rail = 1.5f * s, px = lip * s, press = Mathf.Min(1f, lip) * s;
            for (int i = 0; i < KIND_COL.Length; i++)
            {
                Color fill = UiLayout.KC(KIND_COL[i]);
                _kCol[i] = fill;
                // Each tab's text colour is the kind colour nudged toward the palette ink until it
                // reads against the deep plate.
                Color ink = Legible(fill, P.Deep, P.Ink);
                _kOff[i] = KindStyle(tab, P.Deep, Color.Lerp(P.Line, ink, 0.7f), ink, Color.Lerp(P.Deep, ink, 0.3f), bw, rad, rail, px, press);
                _kOn[i] = KindStyle(tabOn, fill, Color.Lerp(fill, Color.white, 0.5f), P.Outline, fill, bw, rad, rail, px, press);
            }
        }
        /// <summary>
        /// Steps from c toward ink in tenths and returns the first blend whose WCAG contrast ratio
        /// against the plate reaches 4.5; if none does, it returns ink itself.
        /// </summary>
        static Color Legible(Color c, Color plate, Color ink)
        {
            float pl = Lum(plate);
            for (int k = 0; k <= 10; k++)
            {
                Color t = Color.Lerp(c, ink, k / 10f);
                float tl = Lum(t);
                if ((Mathf.Max(tl, pl) + 0.05f) / (Mathf.Min(tl, pl) + 0.05f) >= 4.5f) return t;
            }
            return ink;
        }
        /// <summary>
        /// WCAG relative luminance, with Rec. 709 weights applied to the linearised channels.
        /// </summary>
        static float Lum(Color c) { return 0.2126f * Lin(c.r) + 0.7152f * Lin(c.g) + 0.0722f * Lin(c.b); }
        /// <summary>
        /// Converts an sRGB channel to linear light, using a linear segment below 0.03928 and a 2.4
        /// power curve above it.
        /// </summary>
        static float Lin(float v) { return v <= 0.03928f ? v / 12.92f : Mathf.Pow((v + 0.055f) / 1.055f, 2.4f); }

        static GUIStyle KindStyle(GUIStyle src, Color fill, Color rim, Color ink, Color press, float bw, float rad, float ol, float lipN, float lipA)
        {
            // Builds two panel textures: the resting fill for normal, hover and focused, and the
            // press colour with the lower lip for active and all on states.
            Texture2D n = UIKit.Panel(fill, rim, bw, rad, ol, lipN), a = UIKit.Panel(press, rim, bw, rad, ol, lipA);
            // The style is copied from the source so its font and padding carry over, with the
            // border set to the texture's slice.
            var st = new GUIStyle(src) { border = UIKit.SliceOf(n) };
            st.normal.background = st.hover.background = st.focused.background = n;
            st.active.background = st.onNormal.background = st.onActive.background = st.onHover.background = a;
            st.normal.textColor = st.hover.textColor = st.focused.textColor = ink;
            st.active.textColor = st.onNormal.textColor = st.onActive.textColor = st.onHover.textColor = ink;
            return st;
        }
        /// <summary>
        /// A null State becomes "" for the preview's shelf.
        /// </summary>
        static ItemPreview.Shelf ShelfOf(MarketSheet.PieceRow m) { return new ItemPreview.Shelf { Holds = m.Holds, On = m.On, BaseDoc = m.BaseDoc, Btn = m.Btn, State = m.State ?? "" }; }

        /// <summary>Open one item's preview with the market row's own shelf.</summary>
        static void OpenPreview(MarketSheet.PieceRow m)
        {
            // Does nothing for a null row or while the guide blocks the preview.
            if (m == null || !Guide.Allows("market.preview")) return;
            // The name shown is the Nexus name only when online and non-empty, otherwise
            // "OPERATOR".
            ItemPreview.Show(m.It, ShelfOf(m), _all, _bitsText, _online && Nexus.Name.Length > 0 ? Nexus.Name : "OPERATOR");
            // The preview reuses the row's Arm key, so a tap armed in the preview counts for the
            // same piece. Clearing _armed drops any tap still pending from the grid.
            _pvArm = m.Arm;
            _armed = null;
            Play("toggle");
            Guide.Mark("market.preview", m.It.Kind, 0);
        }

        static void ClosePreview()
        {
            if (!ItemPreview.Open) return;
            // Closing a music preview also stops its audition.
            if (ItemPreview.Item.Kind == "music") EndListen();
            ItemPreview.Hide();
            _pvArm = null;
        }

        static void DrawPreview(Rect sheet, Palette P)
        {
            // The preview button shows as armed under the same 3-second rule as the grid.
            bool armed = _pvArm != null && Time.unscaledTime - _armedAt < 3f && string.Equals(_armed, _pvArm);
            ItemPreview.Tap t = ItemPreview.Draw(sheet, _bits, armed, P);
            CosItem it = ItemPreview.Item;
            if (t == ItemPreview.Tap.None || it == null) return;
            switch (t)
            {
                case ItemPreview.Tap.Close: ClosePreview(); Play("back"); break;
                case ItemPreview.Tap.Listen: ToggleListen(it.Val); break;
                case ItemPreview.Tap.Equip:
                    // Equip and buy are ignored while _busy; a buy also needs enough bits and an
                    // accepted arming tap.
                    if (!_busy) EquipNow(it, !ItemPreview.Worn);
                    break;
                case ItemPreview.Tap.Buy:
                    if (!_busy && _bits >= it.Cost && Armed(_pvArm, "TAP AGAIN TO BUY " + it.Name + " FOR " + N(it.Cost))) BuyPieceNow(it);
                    break;
            }
        }

        /// <summary>Start or stop one pack's score.</summary>
        static void ToggleListen(string pack)
        {
            // An empty pack id is ignored. Starting a new score records it in _listening so
            // EndListen can stop it later.
            if (string.IsNullOrEmpty(pack)) return;
            if (Score.Listening(pack)) { Score.StopListen(); _listening = null; Play("toggle"); }
            else { Score.Listen(pack, UiLayout.K(UiSchema.ScoreListenS)); _listening = pack; Guide.Mark("market.listen", pack, 0); }
        }

        static void EndListen()
        {
            // The score is stopped only if it is still this pack's; _listening is cleared either
            // way.
            if (_listening == null) return;
            if (Score.Listening(_listening)) Score.StopListen();
            _listening = null;
        }

        /// <summary>
        /// A zero-size invisible button that stands in for a skipped control, keeping the number
        /// and order of button calls the same as when the control is drawn.
        /// </summary>
        static void Hold() { UIKit.Button(Rect.zero, GUIContent.none, GUIStyle.none); }
        static void HoldRow(PieceRow m, bool music)
        {
            // One call for the swatch, one more for a music listen key, and one for the key button
            // unless the row is an unheld base doctrine.
            Hold();
            if (music) Hold();
            if (m.Holds || !m.BaseDoc) Hold();
        }
        /// <summary>True when the rect, grown by the margin, is off screen or wholly under the
        /// preview's cover.</summary>
        static bool Unseen(Rect e, float margin)
        {
            // Only vertical position counts as off screen; horizontal overflow is not checked.
            float x0 = e.xMin - margin, y0 = e.yMin - margin, x1 = e.xMax + margin, y1 = e.yMax + margin;
            if (y1 < 0 || y0 > _wvh) return true;
            // A rect counts as covered only when the whole grown rect lies inside one of the two
            // cover rects.
            return _wCover && (Inside(_wCa, x0, y0, x1, y1) || Inside(_wCb, x0, y0, x1, y1));
        }
        static bool Inside(Rect c, float x0, float y0, float x1, float y1)
        {
            return x0 >= c.xMin && y0 >= c.yMin && x1 <= c.xMax && y1 <= c.yMax;
        }

        /// <summary>A row's placed height, memoized on the layout version, the estimated height,
        /// the scale and the orientation.</summary>
        static float PlacedH(MarketSheet.PieceRow m, float y, float w, float rh, float s, bool land, int ver)
        {
            // The cached height is refreshed when the layout version, estimated height, scale or
            // orientation changes; y is not part of the key.
            if (m.PHv != ver || m.PHh != rh || m.PHs != s || m.PHl != land)
            {
                m.PH = UiLayout.Place(UiSchema.MarketPiece, new Rect(0, y, w, rh), UiAnchor.PressSink).height;
                m.PHh = rh; m.PHs = s; m.PHl = land; m.PHv = ver;
            }
            return m.PH;
        }
        #region kind tables

        static UnityEngine.Color PieceCol(Buddies.Data.Market.CosItem it, Buddies.UI.Palette P)
        {
            string c = it.Col;
            string[] p = it.Palette;
            // With no colour of its own, a piece uses its second palette entry; with neither, it
            // uses P.Ink.
            if (c == null && p != null && p.Length >= 2) c = p[1];
            return c == null ? P.Ink : CardFacts.Hex(c);
        }

        #endregion
    }
}

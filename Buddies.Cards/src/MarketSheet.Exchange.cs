/*
 * Draws the modal "send in a capsule" card and builds, draws and acts on the market's exchange
 * section: the deal of the day, the day's offers, the curator's buddies and the give-back flow.
 * Online, LoadDay fetches the day's seeds and cards from Nexus into _dayOffers and _dayDeal;
 * offline, the archive store supplies them. SnapshotExchange turns either source into Offer
 * objects and display Rows, and BuildCurRows builds the curator rows. DrawExchange then lays out
 * every row each GUI event through TradeRow and passes at most one click to BuyOffer or Reclaim.
 * Actions go to Nexus when online and to _store when offline, and both paths report through Online
 * or Say. All state lives in static fields shared across the partial class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Data;
using Buddies.Data.Market;
using Buddies.Body;
using Buddies.UI;
using Buddies.UI.Kit;
using Buddies.Net;

namespace Buddies.Cards {


public static partial class MarketSheet {
    // ================================================================ THE MARKET
    // The trade sheet: the day's offers, the curator's buddies to adopt, and every buddy you could
    // give back. Offline it runs against the local archive; online it talks to the nexus.
    //
    // The day's stock is a handful of BUDDIES, not goods. Online the nexus picks them and decides
    // the buys; offline the archive picks them for the same day.
    //
    // Deal of the day: one buddy at half price, shown against what it was.

    public static bool CardSendDraw() {
        // Returns false when the capsule card is not open or there is no store, meaning this card
        // did not take the frame.
        if (!_cardSendOn || _store == null) {
            return false;
        }
        // When not busy and the capsule mode is neither Make nor View, the card closes itself;
        // while busy it stays open whatever the mode.
        if (!_busy && _capMode != CapMode.Make && _capMode != CapMode.View) {
            CardSendClose();
            return false;
        }
        Event ev = Event.current;
        Palette P = ArchiveTheme.P;
        float s = UIKit.Scale;
        Rect safe = Screen.safeArea;
        Styles(P);
        // A mode switch resets the scroll, the measured content height and the fling, so the new
        // content starts at the top and is not clamped by the old height.
        if (_capMode != _cardSendMode) {
            _cardSendMode = _capMode;
            _cardSendScroll = 0f;
            _cardSendH = 0f;
            _cardFling.Stop();
            _dragged = false;
        }
        // Entry animation: t runs from 0 to 1 over 0.22 seconds after _cardSendAt and is eased by
        // a cubic Bezier. It fades the backdrop and panel in and slides the panel up by 40 scaled
        // px; 0.11 s after opening, the clamp gives 0.5 before easing.
        float t = UIKit.Bezier(0.22f, 0.61f, 0.36f, 1f, Mathf.Clamp01((Time.unscaledTime - _cardSendAt) / 0.22f));
        if (ev.type == EventType.Repaint) {
            Color was = GUI.color;
            GUI.color = new Color(0.015686275f, 0.039215688f, 0.078431375f, 0.66f * t);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = was;
        }
        // Panel width is the safe width minus 20 scaled px, capped at 460 scaled px, and the panel
        // is centred horizontally.
        float pw = Mathf.Min(safe.width - 20f * s, 460f * s);
        float px = Screen.width / 2f - pw / 2f;
        // GUI y grows downward while safeArea is measured from the bottom, so the safe band is
        // flipped with Screen.height and inset by 22 scaled px; the OsChrome band replaces it when
        // shown.
        float top = Screen.height - safe.yMax + 22f * s;
        float bottom = Screen.height - safe.y - 22f * s;
        if (OsChrome.Shown) {
            OsChrome.Band(out top, out bottom);
        }
        // Height fits the PORT_W header, at least 120 scaled px of content and 58 for the footer,
        // but never exceeds the band minus 12. _cardSendH is last frame's measurement, so the
        // panel settles one frame after its content changes.
        float ph = Mathf.Min(bottom - top - 12f * s, PORT_W * s + Mathf.Max(_cardSendH, 120f * s) + 58f * s);
        Rect panel = UiLayout.Place(UiSchema.MarketListFrame, new Rect(px, (top + bottom) / 2f - ph / 2f + (1f - t) * 40f * s, pw, ph), UiAnchor.Center);
        // Place may resize the rect, so the width is read back from it.
        pw = panel.width;
        float cw = pw - 20f * s;
        if (ev.type == EventType.Repaint) {
            Color was = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, t);
            UIKit.DrawPanel(panel, P.Surface, P.Border, UiSchema.MarketListFrame, 16f, 2.5f, 12f, 3f);
            GUI.color = was;
        }
        Label(new Rect(panel.x + 16f * s, panel.y + 10f * s, pw - 80f * s, UIKit.LineH(_head) + 6f * s), "SEND IN A CAPSULE", _head, P.Ink);
        Rect close = UiLayout.Place(UiSchema.MarketListClose, new Rect(panel.xMax - 50f * s, panel.y + 8f * s, 40f * s, 40f * s), UiAnchor.TopRight);
        // A close click while busy does nothing; otherwise it closes the card and consumes the
        // event.
        if (UIKit.Button(close, "", UIKit.Btn) && !_busy) {
            Play("back");
            CardSendClose();
            ev.Use();
            return true;
        }
        UIKit.DrawPix(close, "close", P.Ink, 0.5f);
        // A press outside the panel also closes the card, except while busy.
        if (ev.type == EventType.MouseDown && !panel.Contains(ev.mousePosition) && !_busy) {
            CardSendClose();
            ev.Use();
            return true;
        }
        // The scroll view sits under a header PORT_W scaled px tall and leaves 58 scaled px at the
        // bottom for the toast.
        Rect view = new Rect(panel.x + 10f * s, panel.y + PORT_W * s, cw, panel.height - PORT_W * s - 58f * s);
        float max = Mathf.Max(0f, _cardSendH - view.height);
        // A press inside the view starts a possible drag; the result of _cardFling.Down seeds
        // _dragged.
        if (ev.type == EventType.MouseDown && view.Contains(ev.mousePosition)) {
            _pressing = true;
            _dragged = _cardFling.Down();
            _press = ev.mousePosition;
            _lastY = ev.mousePosition.y;
        } else if (ev.type == EventType.MouseDrag && _pressing) {
            float dy = ev.mousePosition.y - _lastY;
            _lastY = ev.mousePosition.y;
            // Movement counts as a drag only once the pointer is 10 scaled px from the press
            // point, so small jitter stays a tap on the buttons inside.
            if (Mathf.Abs(ev.mousePosition.y - _press.y) > 10f * s) {
                _dragged = true;
            }
            if (_dragged) {
                float before = _cardSendScroll;
                _cardSendScroll = Mathf.Clamp(_cardSendScroll - dy, 0f, max);
                _cardFling.Moved(_cardSendScroll - before, _cardSendScroll);
                ev.Use();
            }
        } else if (ev.rawType == EventType.MouseUp) {
            _pressing = false;
        } else if (ev.type == EventType.ScrollWheel && view.Contains(ev.mousePosition)) {
            // The wheel scrolls 20 scaled px per unit and stops any fling.
            _cardSendScroll = Mathf.Clamp(_cardSendScroll + UIKit.WheelY(ev) * 20f * s, 0f, max);
            _cardFling.Stop();
            ev.Use();
        }
        // The fling advances on every event; Tick gets the scroll bound and whether a finger is
        // dragging.
        _cardSendScroll = _cardFling.Tick(_cardSendScroll, max, _pressing && _dragged);
        GUI.BeginGroup(view);
        float y = -_cardSendScroll;
        // _capCard is true only while the capsule content draws, and the finally resets it even if
        // a draw throws.
        _capCard = true;
        try {
            if (_capMode == CapMode.Make) {
                DrawCapMake(ref y, cw, s, P);
            } else if (_capMode == CapMode.View) {
                DrawCapView(ref y, cw, s, P);
            }
        } finally {
            _capCard = false;
        }
        GUI.EndGroup();
        // y ends at the content bottom relative to the scrolled origin, so adding the scroll back
        // gives the full height: with scroll 50, y ending at 350 and scale 1, the height is 406.
        _cardSendH = y + _cardSendScroll + 6f * s;
        // The scrollbar shows only when content exceeds the view by more than 1 px. With a 300
        // view and 600 content, frac is 0.5, and scroll 150 of max 300 gives pos 0.5.
        if (_cardSendH > view.height + 1f) {
            float frac = view.height / _cardSendH;
            float pos = max > 0f ? Mathf.Clamp01(_cardSendScroll / max) : 0f;
            Plain.ScrollBar(new Rect(view.xMax, view.y + 2f * s, 10f * s, view.height - 4f * s), frac, pos, _pressing && _dragged);
            Plain.MoreBelow(view, frac, pos);
        }
        // The busy text takes precedence over a toast, and a toast shows for 2.8 s after _toastAt.
        string msg = _busy ? "THE NEXUS IS ANSWERING..." : _toast != null && Time.unscaledTime - _toastAt < 2.8f ? _toast : null;
        if (msg != null) {
            // Only a bad toast is red; the busy text is always gold.
            bool bad = !_busy && _toastBad;
            Rect box = UiLayout.Place(UiSchema.MarketToast, new Rect(panel.x + 20f * s, panel.yMax - 52f * s, pw - 40f * s, 40f * s), UiAnchor.Bottom);
            UIKit.DrawPanel(box, P.Deep, bad ? P.Red : P.Gold, UiSchema.MarketToast, 10f, 2f, 6f, 0f);
            Fit(new Rect(box.x + 10f * s, box.y + 10f * s, box.width - 20f * s, 20f * s), msg, _row, bad ? P.Red : P.Gold);
        }
        // Any mouse or wheel event still unused is consumed, so nothing under the modal card
        // reacts to it.
        if ((ev.isMouse || ev.type == EventType.ScrollWheel) && ev.type != EventType.Used) {
            ev.Use();
        }
        return true;
    }

    /// <summary>
    /// Rebuilds the Offer lists and display rows from the current source. Online, it reads the
    /// day's offers only once LoadDay has filled them for today (_dayFor == _day); until then the
    /// lists stay empty. Owned means the store already holds the seed, and Sold means the store
    /// records that day and slot as sold.
    /// </summary>
    private static void SnapshotExchange() {
        _offers.Clear();
        _deal = null;
        string dealSeed = null;
        Entity dealEnt = null;
        if (_online) {
            if (_dayFor == _day) {
                foreach (DayOffer d in _dayOffers) {
                    _offers.Add(new Offer { Slot = d.Slot, Seed = d.Seed, Price = d.Price, Owned = _store.Get(d.Seed) != null, Sold = _store.OfferSold(_day, d.Slot) });
                }
                if (_dayDeal != null) {
                    dealSeed = _dayDeal.Seed;
                    dealEnt = Ent(dealSeed);
                    _deal = new Offer { Slot = "deal", Seed = dealSeed, Price = _dayDeal.Price, Base = _dayDeal.Base, Owned = _store.Get(dealSeed) != null, Sold = _store.OfferSold(_day, "deal") };
                }
            }
        } else {
            // Offline there are four slots, "0" to "3"; a slot with no seed is skipped, and the
            // price depends on both seed and slot.
            for (int i = 0; i < 4; i++) {
                string slot = i.ToString();
                string seed = _store.OfferSeed(_day, slot);
                if (seed != null) {
                    _offers.Add(new Offer { Slot = slot, Seed = seed, Price = ArchiveStore.OfferPriceOf(seed, slot), Owned = _store.Get(seed) != null, Sold = _store.OfferSold(_day, slot) });
                }
            }
            // Offline the deal Offer is always created, even when its seed is null; Base falls
            // back to 0 when there is no entity.
            dealSeed = _store.OfferSeed(_day, "deal");
            dealEnt = Ent(dealSeed);
            _deal = new Offer { Slot = "deal", Seed = dealSeed, Price = ArchiveStore.OfferPriceOf(dealSeed, "deal"), Base = dealEnt != null ? MarketRules.DealBase(dealEnt) : 0, Owned = _store.Get(dealSeed) != null, Sold = _store.OfferSold(_day, "deal") };
        }
        // Curator offers are refreshed here only offline; online, LoadCurator fills _cur.
        if (!_online) {
            _cur.Clear();
            // Asks for up to 6 curator rows; Life is true when the row carries a Gz value.
            foreach (CuratorPoolRow pool in _store.CuratorOffers(_day, 6)) {
                _cur.Add(new CurOffer { Seed = pool.Seed, Price = MarketRules.CuratorPrice(pool.Seed), Wins = pool.Wins, Losses = pool.Losses, Life = pool.Gz != null });
            }
        }
        _dealRow = null;
        if (_deal != null) {
            // YOURS takes precedence over SOLD, so an owned deal stays listed but cannot be
            // bought.
            string state = _deal.Owned ? "YOURS" : _deal.Sold ? "SOLD" : null;
            _dealRow = new Row {
                Name = dealEnt != null ? BuddyName.Upper(dealEnt) : "?", Sub = BuddyLine(dealEnt), Col = RarCol(dealEnt), Raw = true, Seed = dealSeed,
                Btn = "BUY", Price = _deal.Price, Room = 1, State = state, Gold = true, Tag = _deal,
                PriceT = N(_deal.Price), Need = NeedOf(_deal.Price), Was = "WAS " + N(_deal.Base), ChipT = "HALF PRICE", ChipC = Plain.ACT
            };
        }
        _offerRows.Clear();
        foreach (Offer o in _offers) {
            // An owned offer that is not sold is hidden; a sold offer still shows, marked SOLD.
            if (o.Owned && !o.Sold) {
                continue;
            }
            Entity e = Ent(o.Seed);
            _offerRows.Add(new Row {
                Name = e != null ? BuddyName.Upper(e) : "?", Sub = BuddyLine(e), Col = RarCol(e), Raw = true,
                Btn = "BUY", Price = o.Price, Room = 1, State = o.Sold ? "SOLD" : null, Tag = o, Seed = o.Seed,
                PriceT = N(o.Price), Need = NeedOf(o.Price)
            });
        }
        BuildCurRows();
        // The full-archive note captures _count and _cap as they are at snapshot time.
        _fullNote = "Your archive is full (" + _count + " of " + _cap + ") - buy more room in the SHOP.";
    }

    /// <summary>
    /// Builds one ADOPT row per curator offer, each needing one free slot, plus a bundle row when
    /// at least three offers exist.
    /// </summary>
    private static void BuildCurRows() {
        _curRows.Clear();
        _curPackRow = null;
        foreach (CurOffer c in _cur) {
            Entity e = Ent(c.Seed);
            _curRows.Add(new Row {
                Name = e != null ? BuddyName.Upper(e) : "?",
                Sub = BuddyLine(e) + "\n" + c.Wins + " wins, " + c.Losses + " losses" + (c.Life ? "  -  comes with its memories" : "  -  a fresh start"),
                Col = RarCol(e), Raw = true, Btn = "ADOPT", Price = c.Price, Room = 1, Tag = c,
                PriceT = N(c.Price), Need = NeedOf(c.Price), Seed = c.Seed
            });
        }
        if (_cur.Count >= 3) {
            // The bundle covers the first three offers: prices 100, 120 and 80 give oneByOne 300,
            // which is shown as "ONE BY ONE 300", while MarketRules sets the pack price. Room 3
            // means three free slots are needed.
            int oneByOne = _cur.Take(3).Sum(o => o.Price);
            int pack = MarketRules.CuratorPackPrice(oneByOne);
            _curPackRow = new Row {
                Name = "ALL THREE BUDDIES", Sub = "Adopt all three together - cheaper than one by one", Tint = true, Pal = 2,
                Btn = "ADOPT 3", Price = pack, Room = 3, Gold = true, Seeds = _cur.Take(3).Select(o => o.Seed).ToArray(),
                PriceT = N(pack), Need = NeedOf(pack), Was = "ONE BY ONE " + N(oneByOne), ChipT = "BUNDLE", ChipC = Plain.ACT
            };
        }
    }

    /// <summary>
    /// Async void and fire-and-forget: it returns at once when offline, when already loading, or
    /// when today is already loaded. Errors end up in _dayWhy and are never thrown to the caller.
    /// </summary>
    private static async void LoadDay() {
        if (!_online || _dayLoading || _dayFor == _day) {
            return;
        }
        if (!Nexus.Ready) {
            // While connecting, _dayWhy is the Connecting constant, which DrawExchange shows
            // dimmed rather than red.
            _dayWhy = Nexus.State != Nexus.St.Connecting ? Nexus.Banner ?? "THE NEXUS IS NOT CONNECTED" : Connecting;
            return;
        }
        _dayLoading = true;
        _dayWhy = null;
        // The day is captured so that a rollover during the awaits is detected below.
        string day = _day;
        try {
            KeyValuePair<List<string>, string> ds = await Nexus.DaySeeds(_store.CuratorSoul(), day);
            var want = new List<string>();
            // Empty and repeated seeds are dropped so every card is requested once, in a single
            // SeedCards call.
            foreach (string seed in ds.Key) {
                if (seed.Length > 0 && !want.Contains(seed)) {
                    want.Add(seed);
                }
            }
            if (ds.Value.Length > 0 && !want.Contains(ds.Value)) {
                want.Add(ds.Value);
            }
            var cards = new Dictionary<string, SeedCard>();
            if (want.Count > 0) {
                foreach (SeedCard card in await Nexus.SeedCards(want)) {
                    cards[card.Seed] = card;
                }
            }
            // Results are discarded if the store went away or the day changed while awaiting.
            if (_store == null || day != _day) {
                return;
            }
            _dayOffers.Clear();
            _dayDeal = null;
            _daySeeds.Clear();
            // Slot numbers are positions in the returned list, so an empty seed leaves a gap: keys
            // "a", "" and "b" give slots "0" and "2". A seed with no returned card is skipped.
            for (int i = 0; i < ds.Key.Count; i++) {
                SeedCard card;
                if (ds.Key[i].Length != 0 && cards.TryGetValue(ds.Key[i], out card)) {
                    _dayOffers.Add(new DayOffer { Slot = i.ToString(), Seed = card.Seed, Price = card.Offer });
                    _daySeeds.Add(card.Seed);
                }
            }
            SeedCard dealCard;
            if (ds.Value.Length > 0 && cards.TryGetValue(ds.Value, out dealCard)) {
                // The deal price comes from the card's Extract value, and Base, shown as WAS, is
                // twice that value.
                _dayDeal = new DayOffer { Slot = "deal", Seed = dealCard.Seed, Price = MarketRules.DealPriceOfExtract(dealCard.Extract), Base = dealCard.Extract * 2 };
                _daySeeds.Add(dealCard.Seed);
            }
            // Today's seeds are removed from _ent so later Ent lookups do not reuse an earlier
            // entry for them.
            foreach (string seed in _daySeeds) {
                _ent.Remove(seed);
            }
            // _dayFor must be set before SnapshotExchange, which reads the online offers only when
            // _dayFor equals _day.
            _dayFor = day;
            SnapshotExchange();
        } catch (NexusException ex) {
            // Nexus errors supply their own message; any other error is logged and replaced by a
            // generic line. The finally always clears the loading flag.
            _dayWhy = ex.Say();
        } catch (Exception ex) {
            Debug.LogError("[MARKET] the day's offers: " + ex);
            _dayWhy = "THE DAY'S OFFERS COULD NOT BE READ";
        } finally {
            _dayLoading = false;
        }
    }

    private static async void LoadCurator() {
        // Starts the day load first without awaiting it, so both requests can run at once.
        LoadDay();
        if (!_online || _curLoading) {
            return;
        }
        if (!Nexus.Ready) {
            _curWhy = Nexus.State != Nexus.St.Connecting ? Nexus.Banner ?? "THE NEXUS IS NOT CONNECTED" : Connecting;
            return;
        }
        _curLoading = true;
        _curWhy = null;
        try {
            var offers = await Nexus.CuratorOffers(_day, 6);
            _cur.Clear();
            foreach (var c in offers) {
                // Offers for buddies already in the store are dropped; with no store, all of them
                // are kept.
                if (_store == null || _store.Get(c.Seed) == null) {
                    _cur.Add(new CurOffer { Seed = c.Seed, Price = c.Price, Wins = c.Wins, Losses = c.Losses, Life = c.Life });
                }
            }
            BuildCurRows();
        } catch (NexusException ex) {
            _curWhy = ex.Say();
        } finally {
            _curLoading = false;
        }
    }

    /// <summary>
    /// Returns an empty string for a missing entity, which callers concatenate as it is.
    /// </summary>
    private static string BuddyLine(Entity e) {
        if (e == null) {
            return "";
        }
        return e.Rarity.ToUpperInvariant() + "  -  " + e.FormFactor.ToUpperInvariant() + "  -  " + e.Classification.ToUpperInvariant();
    }

    /// <summary>
    /// Draws the sections top to bottom. TradeRow reports clicks as it goes, and the last clicked
    /// row wins; the action runs only after the whole layout is drawn for this event.
    /// </summary>
    private static void DrawExchange(ref float y, float w, float vh, float s, Palette P) {
        Row hit = null;
        string kind = null;
        Banner(ref y, w, P);
        Section(ref y, w, "DEAL OF THE DAY", "half price, one a day", P);
        if (_dealRow != null && TradeRow(ref y, w, vh, _dealRow, P, false)) {
            hit = _dealRow;
            kind = "offer";
        }
        Section(ref y, w, "THE TRADE FLOOR", "new buddies every day", P);
        foreach (Row r in _offerRows) {
            if (TradeRow(ref y, w, vh, r, P, false)) {
                hit = r;
                kind = "offer";
            }
        }
        // Online before today's load finishes, the loading text shows while loading or before any
        // error. An error is red unless it is the Connecting message.
        if (_online && _dayFor != _day) {
            Note(ref y, w, _dayLoading || _dayWhy == null ? "THE NEXUS IS PICKING TODAY'S OFFERS..." : _dayWhy,
                _dayWhy != null && !_dayLoading && _dayWhy != Connecting ? P.Red : P.Dim, P);
        } else if (_offerRows.Count == 0) {
            // With today's offers loaded and no visible rows, every offer is already owned.
            NoteT(ref y, w, "You already have every one of today's buddies. New ones at midnight.", P);
        }
        if (_count >= _cap) {
            Note(ref y, w, _fullNote, P.Red, P);
        }
        // curTop and howTop record the y span of each block for the guide targets.
        float curTop = y;
        Section(ref y, w, "THE CURATOR", _online ? "buddies other operators gave back" : "buddies you gave back", P);
        if (_curLoading) {
            Note(ref y, w, "THE CURATOR IS OPENING THE VAULT...", P.Dim, P);
        } else if (_curWhy != null) {
            Note(ref y, w, _curWhy, _curWhy == Connecting ? P.Dim : P.Red, P);
        } else if (_cur.Count == 0) {
            NoteT(ref y, w, _online ? "No buddies are waiting today." : "No buddies are waiting - a buddy you give back (below) waits here.", P);
        } else {
            foreach (Row r in _curRows) {
                if (TradeRow(ref y, w, vh, r, P, false)) {
                    hit = r;
                    kind = "reclaim";
                }
            }
            if (_curPackRow != null && TradeRow(ref y, w, vh, _curPackRow, P, false)) {
                hit = _curPackRow;
                kind = "pack";
            }
        }
        if (Guide.On) {
            TargetBlock("market.curator", curTop, y, w, vh);
        }
        float howTop = y;
        NoteT(ref y, w, X_HOW, P);
        if (Guide.On) {
            TargetBlock("market.extract", howTop, y, w, vh);
        }
        if (hit == null) {
            return;
        }
        switch (kind) {
            case "offer": {
                Offer offer = (Offer)hit.Tag;
                BuyOffer(offer, Ent(offer.Seed));
                break;
            }
            case "reclaim": {
                CurOffer cur = (CurOffer)hit.Tag;
                Reclaim(new[] { cur.Seed }, hit.Name);
                break;
            }
            case "pack":
                // The pack adopts the first three of _cur at click time, matching the seeds used
                // in BuildCurRows.
                Reclaim(_cur.Take(3).Select(c => c.Seed).ToList(), "THREE BUDDIES");
                break;
        }
    }

    /// <summary>
    /// The height is cached on the row and keyed on text width and font size, so it is recomputed
    /// only when either changes. It adds 10 px of top padding, the give and get lines with a 4 px
    /// gap, an optional subtitle, an optional chip line and 10 px of bottom padding, with a minimum
    /// of 80 scaled px.
    /// </summary>
    private static float TradeH(Row m, float sw, Palette P) {
        if (m.HW != sw || m.HF != _val.fontSize) {
            float s = UIKit.Scale;
            float line = Mathf.Max(24f * s, UIKit.LineH(_rowM));
            string sub = SubOf(m, P);
            m.H = Mathf.Max(80f * s, 10f * s + line + 4f * s + line
                + (string.IsNullOrEmpty(sub) ? 0f : 4f * s + H(_val, sub, sw))
                + (m.Need != null || m.ChipT != null || m.Was != null ? 6f * s + UIKit.LineH(_chipSt) + 2f * s : 0f)
                + 10f * s);
            m.HW = sw;
            m.HF = _val.fontSize;
        }
        return m.H;
    }

    /// <summary>
    /// Returns true when the row's button was clicked this event. 132 scaled px are kept for the
    /// button column and padding, and the rest, less the portrait width, goes to text.
    /// </summary>
    private static bool TradeRow(ref float y, float w, float vh, Row m, Palette P, bool giveBuddy) {
        float s = UIKit.Scale;
        float portW = PortW(m);
        float textW = w - 132f * s - portW;
        float h = TradeH(m, textW, P);
        bool clicked = false;
        Rect r = UiLayout.Place(UiSchema.MarketRow, new Rect(0f, y, w, h), UiAnchor.TopLeft);
        // A row is drawn only if it overlaps the visible view, with 4 px of slack; rows off screen
        // still advance y.
        if (y + h >= -4f * s && y <= vh + 4f * s) {
            textW = r.width - 132f * s - portW;
            // A row is armed when its Arm key matches _armed within 3 s of _armedAt.
            bool armed = m.Arm != null && Time.unscaledTime - _armedAt < 3f && string.Equals(_armed, m.Arm);
            bool afford = _bits >= m.Price;
            // Room 0 needs no slot; otherwise the new buddies must fit: count 18, cap 20 and Room
            // 3 give 21, so there is no room.
            bool room = m.Room == 0 || _count + m.Room <= _cap;
            bool ok = m.Ok && afford && room;
            bool gold = m.Gold || armed;
            Rect key = new Rect(r.xMax - 118f * s, r.y + (r.height - 40f * s) / 2f, 106f * s, 40f * s);
            if (Event.current.type == EventType.Repaint) {
                UIKit.DrawPanel(r, P.Deep, gold ? P.Gold : P.Line, UiSchema.MarketRow, 12f, gold ? 2f : 1.5f, gold ? 5f : 0f, 0f);
                if (portW > 0f) {
                    Portraits(new Rect(r.x + 8f * s, r.y + 7f * s, portW - 4f * s, r.height - 14f * s), m, gold ? P.Gold : PalCol(m, P));
                }
                float line = Mathf.Max(24f * s, UIKit.LineH(_rowM));
                float left = r.x + 12f * s + portW;
                float valX = left + 82f * s;
                float valW = textW - 82f * s;
                float giveY = r.y + 10f * s;
                float getY = giveY + line + 4f * s;
                float pillH = 20f * s;
                Pill(new Rect(left, giveY + (line - pillH) / 2f, 74f * s, pillH), "YOU GIVE", Plain.OKAY, false);
                Pill(new Rect(left, getY + (line - pillH) / 2f, 74f * s, pillH), "YOU GET", Plain.GOOD, false);
                Rect give = new Rect(valX, giveY, valW, line);
                Rect get = new Rect(valX, getY, valW, line);
                // For give-back rows the sides swap: the buddy's name is what you give and the
                // price is what you get, always in the affordable colour.
                if (giveBuddy) {
                    FitRaw(give, m.Name, _rowM, PalCol(m, P));
                    PriceTag(get, m.PriceT, true, _rowM);
                } else {
                    PriceTag(give, m.PriceT, afford, _rowM);
                    if (m.Raw) {
                        FitRaw(get, m.Name, _rowM, PalCol(m, P));
                    } else {
                        Fit(get, m.Name, _rowM, PalCol(m, P));
                    }
                }
                string sub = SubOf(m, P);
                if (!string.IsNullOrEmpty(sub)) {
                    Label(new Rect(left, getY + line + 4f * s, textW, H(_val, sub, textW)), sub, _val, m.Tint ? Color.white : P.Dim);
                }
                float chipY = r.yMax - 10f * s - UIKit.LineH(_chipSt) - 2f * s;
                float chipX = left;
                float chipH = UIKit.LineH(_chipSt) + 2f * s;
                if (m.ChipT != null) {
                    float chipW = PillW(m.ChipT);
                    Pill(new Rect(chipX, chipY, chipW, chipH), m.ChipT, m.ChipC, false);
                    chipX += chipW + 6f * s;
                }
                Rect tag = new Rect(chipX, chipY, left + textW - chipX, chipH);
                // The chip line shows, in order of priority, the shortfall in bits, then lack of
                // room, then the old price.
                if (m.State == null && m.Price > 0 && !afford && m.Need != null) {
                    Fit(tag, m.Need, _tagSt, Plain.BAD);
                } else if (m.State == null && !room) {
                    Fit(tag, "NO ROOM - BUY SLOTS IN THE SHOP", _tagSt, Plain.BAD);
                } else if (m.Was != null) {
                    Fit(tag, m.Was, _tagSt, P.Dim);
                }
            }
            string label = armed ? "TAP AGAIN" : m.Btn;
            // A row with a State shows a pill and no button; otherwise a live button appears only
            // when ok, else a dimmed key. Only the live button can set clicked.
            if (m.State != null) {
                Pill(new Rect(key.x + 6f * s, key.y + 8f * s, key.width - 12f * s, key.height - 16f * s), m.State, StateCol(m.State), false);
            } else if (ok) {
                // Give-back rows use the primary style only when armed; buy rows always use it.
                clicked = Btn(key, label, giveBuddy ? (armed ? UIKit.BtnPri : UIKit.Btn) : UIKit.BtnPri);
            } else {
                DimKey(key, label);
            }
        }
        // y advances by the placed row's height plus a 6 px gap, even when the row is culled.
        y += r.height + 6f * s;
        return clicked;
    }

    /// <summary>
    /// Clips the span to the visible range 0 to vh and registers a guide target only when more than
    /// 1 px of it is visible.
    /// </summary>
    private static void TargetBlock(string id, float y0, float y1, float w, float vh) {
        float from = Mathf.Max(y0, 0f);
        float to = Mathf.Min(y1, vh);
        if (to - from > 1f) {
            Guide.Target(id, new Rect(0f, from, w, to - from));
        }
    }

    // ---------------------------------------------------------------- GIVE A BUDDY BACK
    // TAP AGAIN to confirm - and once more when it is the only buddy you have.
    private static bool ExtractArmed(string key, EntityRow r, int pay) {
        // With any count other than one buddy, the normal Armed confirmation applies. With one
        // buddy it takes three taps, each within 3 s of the last: the first goes through Armed,
        // the second re-times the arm, marks _armedLast and warns, and the third clears both
        // fields and returns true.
        string name = BuddyName.Upper(r.Name ?? "IT", r.Id);
        if (_count != 1) {
            return Armed(key, "TAP AGAIN TO GIVE " + name + " TO THE CURATOR (+" + N(pay) + ")");
        }
        bool primed = _armed == key && Time.unscaledTime - _armedAt < 3f;
        if (primed && _armedLast == key) {
            _armed = null;
            _armedLast = null;
            return true;
        }
        if (primed) {
            _armedAt = Time.unscaledTime;
            _armedLast = key;
            Play("toggle");
            Toast(name + " IS YOUR ONLY BUDDY -- TAP AGAIN TO GIVE IT TO THE CURATOR", false);
            return false;
        }
        // Clearing _armedLast makes a fresh first tap always lead to the only-buddy warning.
        _armedLast = null;
        return Armed(key, "TAP AGAIN TO GIVE " + name + " TO THE CURATOR (+" + N(pay) + ")");
    }

    // ---- buy a day's offer
    private static void BuyOffer(Offer o, Entity e) {
        // Online, the message uses the total from the Nexus reply. Offline, it returns early when
        // NexusReady() is false, then buys from the store and quotes the offer's own price.
        string nm = e != null ? BuddyName.Upper(e) : "A BUDDY";
        if (_online) {
            Online(() => Nexus.BuyOffer(_day, o.Slot),
                p => nm + " JOINED THE ARCHIVE  -  " + N(p.Total) + " BITS", null, null);
            return;
        }
        if (!NexusReady()) {
            return;
        }
        Say(_store.BuyOffer(_day, o.Slot), nm + " JOINED THE ARCHIVE  -  " + N(o.Price) + " BITS", null, null);
    }

    // ---- reclaim: buddies the curator took for bits
    private static void Reclaim(IList<string> seeds, string what) {
        // Online, the message adds a memories line when the reply lists life seeds: "ITS" for one,
        // "THEIR" for more. The offline message gives no bits total.
        if (_online) {
            Online(() => Nexus.Reclaim(seeds),
                p => what + " ADOPTED  -  " + N(p.Total) + " BITS"
                    + (p.LifeSeeds.Count > 0 ? "  -  " + (p.LifeSeeds.Count == 1 ? "ITS MEMORIES" : "THEIR MEMORIES") + " CAME TOO" : ""),
                null, null);
            return;
        }
        if (!NexusReady()) {
            return;
        }
        Say(_store.Reclaim(seeds), what + " ADOPTED", null, null);
    }

    // ============================================================ give a buddy back
    private static void Extract(EntityRow r, int pay) {
        // Online, the message quotes the amount paid from the reply; offline, it quotes the pay
        // argument. Both pass "market.extracted" and the buddy id on to Online or Say.
        string nm = BuddyName.Upper(r.Name ?? "IT", r.Id);
        if (_online) {
            Online(() => Nexus.Extract(r.Id),
                p => nm + " WENT TO THE CURATOR  -  +" + N(p.Paid) + " BITS", "market.extracted", r.Id);
            return;
        }
        if (!NexusReady()) {
            return;
        }
        Say(_store.Extract(r.Id), nm + " WENT TO THE CURATOR  -  +" + N(pay) + " BITS", "market.extracted", r.Id);
    }

}
}
